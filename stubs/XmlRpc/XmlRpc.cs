// Stand-in for the XML-RPC.NET client library (namespace CookComputing.XmlRpc), which no package
// registry here serves. It holds only what src/Check.cs uses and sends real XML-RPC over HTTP.
using System;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Text;
using System.Xml.Linq;

namespace CookComputing.XmlRpc
{
    /// <summary>The service address a proxy interface posts to.</summary>
    [AttributeUsage(AttributeTargets.Interface)]
    public class XmlRpcUrlAttribute : Attribute
    {
        public XmlRpcUrlAttribute(string uri) { Uri = uri; }
        public string Uri { get; }
    }

    /// <summary>The remote method name a proxy method calls.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public class XmlRpcMethodAttribute : Attribute
    {
        public XmlRpcMethodAttribute(string method) { Method = method; }
        public string Method { get; }
    }

    public interface IXmlRpcProxy
    {
        string Url { get; set; }
    }

    public static class XmlRpcProxyGen
    {
        /// <summary>Makes a proxy for T that posts to the address of T's XmlRpcUrl attribute.</summary>
        public static T Create<T>()
        {
            T proxy = DispatchProxy.Create<T, XmlRpcClientProxy>();
            ((XmlRpcClientProxy)(object)proxy).Url = typeof(T).GetCustomAttribute<XmlRpcUrlAttribute>()?.Uri;
            return proxy;
        }
    }

    public class XmlRpcClientProxy : DispatchProxy
    {
        public string Url { get; set; }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            if (method.Name == "get_Url") return Url;
            if (method.Name == "set_Url") { Url = (string)args[0]; return null; }

            XDocument call = new XDocument(new XElement("methodCall",
                new XElement("methodName", method.GetCustomAttribute<XmlRpcMethodAttribute>().Method),
                new XElement("params", args.Select(a => new XElement("param", new XElement("value", new XElement("string", a)))))));
            using HttpClient http = new HttpClient();
            HttpResponseMessage reply = http.PostAsync(Url, new StringContent(call.ToString(), Encoding.UTF8, "text/xml")).GetAwaiter().GetResult();
            reply.EnsureSuccessStatusCode();
            XDocument response = XDocument.Parse(reply.Content.ReadAsStringAsync().GetAwaiter().GetResult());
            XElement fault = response.Descendants("fault").FirstOrDefault();
            if (fault != null) throw new InvalidOperationException("XML-RPC fault: " + fault.Value);
            return response.Descendants("param").First().Element("value").Value;
        }
    }
}
