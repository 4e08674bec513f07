/*
 * Drives MatrixDotNetPlugin end to end through CallDotNetPlugin. Request builds the XML request
 * text, and CallResult checks the return code and pulls /matrixplugins/result out of the outdata.
 * The tests then assert on that element's text and attributes. The success cases expect a
 * Calculator plugin offering Sum and Product, and the log test expects requests to be written to a
 * file under the base directory.
 */
using System;
using System.IO;
using System.Xml;
using Xunit;

namespace TelviRio.MatrixDotNetPluginManager.Tests
{
    public class MatrixDotNetPluginTests
    {
        private readonly MatrixDotNetPlugin m_Plugin = new MatrixDotNetPlugin();

        private static string Request(string plugin, string function, params string[] values)
        {
            // Each value becomes its own element, so ("1","2") gives
            // "<value>1</value><value>2</value>", placed inside the plugin element after
            // functions.
            string valuenodes = string.Concat(Array.ConvertAll(values, value => "<value>" + value + "</value>"));
            return string.Format("<matrixplugins><plugin name=\"{0}\"><functions><function name=\"{1}\"/></functions>{2}</plugin></matrixplugins>",
                                 plugin, function, valuenodes);
        }

        private XmlElement CallResult(string indata, int expectedcode)
        {
            string outdata;
            // The code is asserted before outdata is parsed, so a wrong code fails here first.
            Assert.Equal(expectedcode, m_Plugin.CallDotNetPlugin(indata, out outdata));
            var doc = new XmlDocument();
            doc.LoadXml(outdata);
            return (XmlElement)doc.SelectSingleNode("/matrixplugins/result");
        }

        [Fact]
        public void DispatchesToThePluginFunctionAndAnswersItsResult()
        {
            Assert.Equal("6", CallResult(Request("Calculator", "Sum", "1", "2", "3"), 0).InnerText);
            // Here 4 + (-9) = -5, which shows negative values survive parsing and summing.
            Assert.Equal("-5", CallResult(Request("Calculator", "Sum", "4", "-9"), 0).InnerText);

            XmlElement product = CallResult(Request("Calculator", "Product", "2", "3", "7"), 0);
            Assert.Equal("Product", product.GetAttribute("function"));
            Assert.Equal("0", product.GetAttribute("code"));
            // Here 2*3*7 = 42, and the function and code attributes identify the call and its
            // success code 0.
            Assert.Equal("42", product.InnerText);
        }

        /// <summary>
        /// Malformed XML, an unknown plugin and an unknown function all expect code 4, while a
        /// non-numeric value expects code 3.
        /// </summary>
        [Theory]
        [InlineData("<matrixplugins><plugin", "bad", 4)]
        [InlineData("<matrixplugins><plugin name=\"Missing\"><functions><function name=\"Sum\"/></functions></plugin></matrixplugins>", "Sum", 4)]
        [InlineData("<matrixplugins><plugin name=\"Calculator\"><functions><function name=\"Divide\"/></functions></plugin></matrixplugins>", "Divide", 4)]
        [InlineData("<matrixplugins><plugin name=\"Calculator\"><functions><function name=\"Sum\"/></functions><value>x</value></plugin></matrixplugins>", "Sum", 3)]
        public void AnswersAnErrorFrameNamingTheFunctionAndTheMessage(string indata, string functionname, int code)
        {
            XmlElement result = CallResult(indata, code);
            Assert.Equal(functionname, result.GetAttribute("function"));
            Assert.Equal(code.ToString(), result.GetAttribute("code"));
            Assert.NotEmpty(result.GetAttribute("message"));
        }

        [Fact]
        public void LogsTheRequest()
        {
            string logfile = Path.Combine(AppContext.BaseDirectory, "var/log/matrixdotnetpluginmanager.log");
            // Deleting first means the assertion can only pass on what this call writes.
            if (File.Exists(logfile))
            {
                File.Delete(logfile);
            }
            string indata = Request("Calculator", "Sum", "5", "8");
            CallResult(indata, 0);
            // FileShare.ReadWrite allows reading while the manager may still hold the log open for
            // writing.
            using (var reader = new StreamReader(new FileStream(logfile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                Assert.Contains(indata, reader.ReadToEnd());
            }
        }
    }
}
