// Stand-in for a plugin: plugins are other people's code, which the manager loads
// as Calculator.dll and type Calculator.Calculator. It adds or multiplies the
// <value> elements of the request and answers a ResultFrame with the figure.
using System.Xml;
using TelviRio.MatrixDotNetPluginManager;

namespace Calculator
{
    public class Calculator
    {
        private const string ValueNodeName = "value";

        public XmlDocument Sum(XmlDocument plugindata)
        {
            int sum = 0;
            foreach (XmlNode valuenode in plugindata.GetElementsByTagName(ValueNodeName))
            {
                sum += int.Parse(valuenode.InnerText);
            }
            return Answer("Sum", sum);
        }

        public XmlDocument Product(XmlDocument plugindata)
        {
            int product = 1;
            foreach (XmlNode valuenode in plugindata.GetElementsByTagName(ValueNodeName))
            {
                product *= int.Parse(valuenode.InnerText);
            }
            return Answer("Product", product);
        }

        private static ResultFrame Answer(string functionname, int figure)
        {
            var frame = new ResultFrame(functionname, ResultCodes.Success, "ok");
            XmlElement valueelement = frame.CreateElement(ValueNodeName);
            valueelement.InnerText = figure.ToString();
            frame.AppendResultObject(valueelement);
            return frame;
        }
    }
}
