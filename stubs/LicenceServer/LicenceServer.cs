// Stand-in for the licensing SOAP service that the custom actions call: it listens on the loopback
// address that CustomAction.config names and answers every operation with a SOAP 1.1 fault.
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Security;
using System.Text;
using System.Threading;
using System.Xml.Linq;

namespace LicenceServer
{
    /// <summary>
    /// A licence server that always refuses: each request gets HTTP 500 with a soap:Fault.
    /// </summary>
    public class LicenceServer
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// The service address from the client endpoint of ValidationService.ValidationServiceSoap.
        /// </summary>
        public Uri Address { get; private set; }

        public LicenceServer(string configPath)
        {
            XElement endpoint = XDocument.Load(configPath).Descendants("endpoint")
                .First(e => (string)e.Attribute("contract") == "ValidationService.ValidationServiceSoap");
            Address = new Uri((string)endpoint.Attribute("address"));
            listener.Prefixes.Add(Address.GetLeftPart(UriPartial.Authority) + "/");
        }

        public void Start()
        {
            listener.Start();
            listener.BeginGetContext(Answer, null);
        }

        public void Stop()
        {
            listener.Close();
        }

        private void Answer(IAsyncResult ar)
        {
            HttpListenerContext context;
            try
            {
                context = listener.EndGetContext(ar);
                listener.BeginGetContext(Answer, null);
            }
            catch (Exception ex) when (ex is ObjectDisposedException || ex is HttpListenerException || ex is InvalidOperationException)
            {
                return;
            }
            using (StreamReader reader = new StreamReader(context.Request.InputStream))
            {
                reader.ReadToEnd();
            }
            string operation = (context.Request.Headers["SOAPAction"] ?? string.Empty).Trim('"');
            string fault = "<?xml version=\"1.0\" encoding=\"utf-8\"?>"
                + "<soap:Envelope xmlns:soap=\"http://schemas.xmlsoap.org/soap/envelope/\"><soap:Body><soap:Fault>"
                + "<faultcode>soap:Server</faultcode>"
                + "<faultstring>" + SecurityElement.Escape("The licence server refused the request " + operation + ".") + "</faultstring>"
                + "</soap:Fault></soap:Body></soap:Envelope>";
            byte[] body = Encoding.UTF8.GetBytes(fault);
            context.Response.StatusCode = 500;
            context.Response.ContentType = "text/xml; charset=utf-8";
            context.Response.ContentLength64 = body.Length;
            context.Response.OutputStream.Write(body, 0, body.Length);
            context.Response.Close();
        }

        /// <summary>
        /// LicenceServer [path of CustomAction.config]: serves until the process is ended.
        /// </summary>
        public static void Main(string[] args)
        {
            string configPath = args.Length > 0 ? args[0] : Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "CustomAction.config");
            LicenceServer server = new LicenceServer(configPath);
            server.Start();
            Console.WriteLine("Refusing every request at " + server.Address);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
