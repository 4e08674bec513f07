/*
 * Routes an XML request from a COM-style caller to a method in a separately loaded .NET plugin
 * assembly, and returns the plugin's XML answer or an error document.
 * MatrixDotNetPlugin.CallDotNetPlugin parses the request, reads the plugin and function names, and
 * passes the whole document to ReflectedAssemblyCache. That cache loads the assembly, creates one
 * instance of its class, and looks up the method, keeping all three in nested dictionaries for
 * reuse. Failures are caught and turned into a ResultFrame that carries a ResultCodes value.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Xml;
using System.Xml.Schema;
using System.Diagnostics.CodeAnalysis;
using NLog;
using NLog.Targets;

namespace TelviRio.MatrixDotNetPluginManager
{

   [SuppressMessage("Microsoft.Design", "CA1020:AvoidNamespacesWithFewTypes")]

   public interface IDispatchablePlugin
   {
      /// <summary>
      /// Both strings cross the boundary as COM BSTRs, and the int returned is a ResultCodes value.
      /// </summary>
      int CallDotNetPlugin([In, MarshalAs(UnmanagedType.BStr)] string indata,
                           [MarshalAs(UnmanagedType.BStr)] out string outdata);
   }
   /// <summary>
   /// The numbers are what callers and the code attribute see; the manager below returns only
   /// Success, PluginException and ManagerException.
   /// </summary>
   public enum ResultCodes
   {
      Success = 0,                  ///< success
      FunctionNotFound = 1,         ///< function not found
      PluginNotFound = 2,           ///< PLUGIN not found
      PluginException = 3,          ///< exception thrown by plugin
      ManagerException = 4,         ///< exception thrown by PLUGIN manager
      UnknownError = 100            ///< unknown error
   }
}

namespace TelviRio.MatrixDotNetPluginManager
{
    /// <summary>
    /// report for the result of the call to plugin functions
    /// provides mechanisms to build a result document for Matrix
    /// 
    /// </summary>
    public sealed class ResultFrame : XmlDocument
    {
        private const string ResultNodeName = "result";
        private const string CodeAttributeName = "code";
        private const string MessageAttributeName = "message";
        private const string FunctionAttributeName = "function";
        private const string RootNodeName = "matrixplugins";
        /// <summary>
        /// Initializes a new instance of the <see cref="T:MatrixDotNetPlugin.ResultFrame"/> class.
        /// </summary>
        /// <param name="functionname">Functionname for the result document</param>
        /// <param name="code">Code for the result document</param>
        /// <param name="message">Result Message</param>
        public ResultFrame(string functionname, ResultCodes code, string message)
        {
            // Builds the shape <matrixplugins><result function=".." code=".."
            // message=".."/></matrixplugins>, with the attributes in that order.
            XmlNode rootNode = CreateElement(RootNodeName);
            AppendChild(rootNode);
            XmlNode resultNode = CreateElement(ResultNodeName);
            rootNode.AppendChild(resultNode);
            XmlAttribute functionattribute = CreateAttribute(FunctionAttributeName);
            functionattribute.Value = functionname;
            resultNode.Attributes.Append(functionattribute);
            XmlAttribute codeattribute = CreateAttribute(CodeAttributeName);
            // The enum is written as its number, so PluginException becomes "3".
            codeattribute.Value = string.Format("{0}", (int)code);
            resultNode.Attributes.Append(codeattribute);
            XmlAttribute messageattribute = CreateAttribute(MessageAttributeName);
            messageattribute.Value = message;
            resultNode.Attributes.Append(messageattribute);
        }

        /// <summary>
        /// The path is resolved from the document node, so it finds the single result element made
        /// by the constructor. The element must have been created by this frame, for example with
        /// its CreateElement, or AppendChild throws.
        /// </summary>
        public void AppendResultObject(XmlElement resultobject)
        {
            SelectSingleNode(string.Format("{0}/{1}", RootNodeName, ResultNodeName)).AppendChild(resultobject);
        }
    }
}

namespace TelviRio.MatrixDotNetPluginManager
{

    internal class ReflectedAssemblyCache
    {
        /// <summary>
        /// Keyed by the assembly name without ".dll". The same name is also the key of that
        /// assembly's single cached type.
        /// </summary>
        private readonly Dictionary<string, ReflectedAssembly> m_LoadedAssemblies = new Dictionary<string, ReflectedAssembly>();

        /// <summary>
        /// Returns the method's result cast to XmlDocument, or null if the method returns something
        /// else. On the first call for a name, the ReflectedAssembly constructor loads the
        /// assembly, the type and the method together. Later calls add only a method that has not
        /// been cached yet.
        /// </summary>
        public XmlDocument Invoke(string assemblyname, string methodname, XmlDocument plugindata)
        {
            ReflectedAssembly assembly;
            if (!m_LoadedAssemblies.TryGetValue(assemblyname, out assembly))
            {
                assembly = new ReflectedAssembly(assemblyname, methodname);
                m_LoadedAssemblies.Add(assembly.AssemblyName, assembly);
            }
            else
            {
                ReflectedType loadedtype;
                if (!assembly.LoadedTypes.TryGetValue(assembly.AssemblyName, out loadedtype))
                {
                    loadedtype = new ReflectedType(assembly, assembly.AssemblyName);
                    assembly.LoadedTypes.Add(assembly.AssemblyName, loadedtype);
                }
                else
                {
                    ReflectedMethodInfo loadedmethodinfo;
                    if (!loadedtype.LoadedMethods.TryGetValue(methodname, out loadedmethodinfo))
                    {
                        loadedmethodinfo = new ReflectedMethodInfo(loadedtype, methodname);
                        loadedtype.LoadedMethods.Add(methodname, loadedmethodinfo);
                    }
                }
            }
            // The plugin method must accept exactly one parameter that an XmlDocument can be
            // passed to.
            object[] parameters = new object[1];
            parameters[0] = plugindata;
            object classObject = assembly.LoadedTypes[assemblyname].ClassObject;

            // The same class instance serves every call for this assembly, so any state the plugin
            // keeps persists between calls. An exception thrown inside the plugin method arrives
            // wrapped in TargetInvocationException.
            return assembly.LoadedTypes[assemblyname].LoadedMethods[methodname].MethodInfoProp.Invoke(classObject, parameters) as XmlDocument;

        }
    }


    internal class ReflectedAssembly
    {
        public string AssemblyName { get; set; }
        public Assembly AssemblyProp { get; set; }

        private Dictionary<string, ReflectedType> m_LoadedTypes = new Dictionary<string, ReflectedType>();
        public Dictionary<string,ReflectedType> LoadedTypes {get{return m_LoadedTypes;}}

        public ReflectedAssembly(string assemblyname, string methodname)
        {
            AssemblyName = assemblyname;
            // A name such as "Foo" loads "Foo.dll". If loading throws, nothing is added to the
            // cache, so the next call tries again.
            AssemblyProp = Assembly.UnsafeLoadFrom(string.Format("{0}.dll", AssemblyName));
            ReflectedType newtype = new ReflectedType(this,methodname);
            m_LoadedTypes.Add(AssemblyName,newtype);
        }
    }


    /// <summary>
    /// Expects a type whose namespace and class name both equal the assembly name, e.g. "Foo.Foo"
    /// in Foo.dll. It must have a public parameterless constructor, because
    /// Activator.CreateInstance is used.
    /// </summary>
    internal class ReflectedType
    {
        public string TypeName { get; set; }
        public Type TypeProp { get; set; }

        private Dictionary<string, ReflectedMethodInfo> m_LoadedMethodInfos = new Dictionary<string, ReflectedMethodInfo>();
        public Dictionary<string, ReflectedMethodInfo> LoadedMethods { get { return m_LoadedMethodInfos; } }

        public object ClassObject { get; set; }

        public ReflectedType(ReflectedAssembly assembly, string methodname)
        {
            TypeName = assembly.AssemblyName;
            TypeProp = assembly.AssemblyProp.GetType(string.Format("{0}.{1}", TypeName, TypeName));
            ClassObject = Activator.CreateInstance(TypeProp);

            ReflectedMethodInfo mi = new ReflectedMethodInfo(this,methodname);
            m_LoadedMethodInfos.Add(methodname,mi);
        }
    }

    internal class ReflectedMethodInfo
    {
        public MethodInfo MethodInfoProp { get; set; }

        [SuppressMessage("Microsoft.Performance", "CA1822:MarkMembersAsStatic")]
        public ReflectedMethodInfo(ReflectedType type, string methodname)
        {
            // GetMethod finds only public methods, returns null when none has this name and throws
            // AmbiguousMatchException for overloads.
            MethodInfoProp = type.TypeProp.GetMethod(methodname);
        }
    }
}

namespace TelviRio.MatrixDotNetPluginManager
{
    /// <summary>
    /// Matrix DotNet Plugin
    /// </summary>
    public class MatrixDotNetPlugin : IDispatchablePlugin
    {
        /// <summary>
        /// Together these read &lt;matrixplugins&gt;&lt;plugin
        /// name=".."&gt;&lt;functions&gt;&lt;function
        /// name=".."/&gt;&lt;/functions&gt;&lt;/plugin&gt;&lt;/matrixplugins&gt;.
        /// </summary>
        private readonly string FunctionNodePath = string.Format("functions/{0}", FunctionAttributeName);
        private readonly string PluginNodePath = String.Format("/{0}/plugin",RootNodeName);
        private const string NameAttributeName = "name";
        private const string InvokePositionAttributeName = "invokeposition";
        private const string LogAttributeName = "log";
        private const string FunctionAttributeName = "function";
        private const string RootNodeName = "matrixplugins";

        /// <summary>
        /// Hold the last logged input and output, so identical consecutive requests or results are
        /// not written to the log again.
        /// </summary>
        private string indatalogcache;
        private string outdatalogcache;


        private readonly ReflectedAssemblyCache m_AssemblyCache = new ReflectedAssemblyCache();

        /// <summary>
        /// Sends all messages at Debug level and above to one file. When the file passes 5 * 1024 *
        /// 1024 = 5,242,880 bytes it is archived, keeping two archives.
        /// </summary>
        private void InitLogger()
        {
            var logconfig = new NLog.Config.LoggingConfiguration();


            var debugTarget = new FileTarget();
            logconfig.AddTarget("file", debugTarget);

            debugTarget.FileName = "var/log/matrixdotnetpluginmanager.log";
            debugTarget.Layout = "${longdate} ${logger} ${message}";
            debugTarget.ArchiveAboveSize = 5 * 1024 * 1024;
            debugTarget.MaxArchiveFiles = 2;

            var rule1 = new NLog.Config.LoggingRule("*", LogLevel.Debug, debugTarget);
            logconfig.LoggingRules.Add(rule1);

            NLog.LogManager.Configuration = logconfig;
        }

        private static Logger nlogger = LogManager.GetCurrentClassLogger();


        /// <summary>
        /// Plugin Proxy Function
        /// </summary>
        /// <param name="indata">Xml Document containing plugin data</param>
        /// <param name="outdata">Xml Document containing results or error frame</param>
        /// <returns>Result code</returns>
        [SuppressMessage("Microsoft.Design", "CA1062:Validate arguments of public methods")]
        public int CallDotNetPlugin([In, MarshalAs(UnmanagedType.BStr)] string indata,
                                    [MarshalAs(UnmanagedType.BStr)] out string outdata)
        {


            // Runs on every call, replacing NLog's global configuration each time.
            InitLogger();
            XmlDocument doc = new XmlDocument();
            // Keeps this placeholder in the error frame if parsing fails before the function name
            // is read.
            string functionname = "bad";
            try
            {
                
                if (indata != indatalogcache)
                {
                    indatalogcache = indata;
                    nlogger.Info(indata);
                }
                doc.LoadXml(indata);
                // Only the first plugin element and its first function element are used. A missing
                // node or name attribute throws and becomes ManagerException.
                var pluginnode = doc.SelectSingleNode(PluginNodePath);
                var pluginname = pluginnode.Attributes[NameAttributeName].InnerText;

                var functionnode = pluginnode.SelectSingleNode(FunctionNodePath);
                functionname = functionnode.Attributes[NameAttributeName].InnerText;

                var resultdata = m_AssemblyCache.Invoke(pluginname, functionname, doc);


                // Throws when the plugin's document has no result element with an integer code
                // attribute, which sends the call to the error path.
                int count = int.Parse(resultdata.GetElementsByTagName("result")[0].Attributes["code"].Value);

                outdata = resultdata.InnerXml;
                if (outdata != outdatalogcache)
                {
                    outdatalogcache = outdata;
                    nlogger.Info(string.Format("Invoke {0} in {1} successfull. \\n", functionname, pluginname));
                }
                // Success here means the manager delivered the plugin's answer. The plugin's own
                // code stays inside outdata.
                return (int)ResultCodes.Success;
            }
            catch (Exception ex)
            {
                ResultCodes returncode = ResultCodes.ManagerException;
                nlogger.Error(ex, "fehler");
                nlogger.Info(string.Format("exeption : {0} source : {1}",ex.Message,ex.Source));
                nlogger.Info("stacktrace : " + ex.StackTrace);
                // Any exception with an inner exception is classed as a plugin failure. This
                // covers the TargetInvocationException wrapping of a plugin throw.
                Exception innerexception = ex.InnerException;
                if(innerexception!=null)
                {
                    returncode = ResultCodes.PluginException;
                    nlogger.Info(  string.Format("innerexeption : {0} source : {1}", innerexception.Message,innerexception.Source));
                }
                
                // The message is the outer exception's, so for plugin failures it is the wrapper's
                // text and not the plugin's.
                var exceptionframe = new ResultFrame(functionname, returncode, ex.Message);
               
                outdata = exceptionframe.InnerXml;
                return (int)returncode;
            }
        }

        /// <summary>
        /// Joins the messages of the whole inner-exception chain without a separator: an outer "A"
        /// wrapping "B" gives "AB".
        /// </summary>
        private string GetExceptionInformation(Exception ex)
        {
            var retval = ex.Message;

            var exi = ex.InnerException;
            if (exi != null)
            {
                retval += GetExceptionInformation(exi);
            }

            return retval;
        }
    }
}
