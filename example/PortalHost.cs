/*
 * Runs an ASP.NET site without IIS. Main creates a Host inside a new ASP.NET application domain
 * and calls Listen through the proxy it gets back. Listen queues each HttpListener context to the
 * thread pool, where Process wraps it in a WorkerRequest for HttpRuntime. WorkerRequest reads the
 * request body in full at the start and keeps all response bytes in memory until EndOfRequest.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Threading;
using System.Web;
using System.Web.Hosting;

namespace PortalHost
{
	// Serves the site (the folder above bin/) on http://127.0.0.1:PORT/ through the ASP.NET pipeline: PortalHost.exe [PORT]
	public class Host : MarshalByRefObject
	{
		static void Main(string[] asArgs)
		{
			// BaseDirectory is the executable's folder, so its parent, made absolute, is the
			// physical site root. With no argument the port is 8080, and a non-numeric first
			// argument makes int.Parse throw before anything listens.
			string sSitePath = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, ".."));
			((Host)ApplicationHost.CreateApplicationHost(typeof(Host), "/", sSitePath)).Listen(asArgs.Length > 0 ? int.Parse(asArgs[0]) : 8080);
		}

		/// <summary>
		/// A null lifetime service gives the remoted Host an unlimited lease, so lease expiry never
		/// disconnects it.
		/// </summary>
		public override object InitializeLifetimeService() => null;

		public void Listen(int lPort)
		{
			HttpListener oListener = new HttpListener();
			oListener.Prefixes.Add("http://127.0.0.1:" + lPort + "/");
			oListener.Prefixes.Add("http://localhost:" + lPort + "/");
			oListener.Start();
			Console.WriteLine("Listening on http://127.0.0.1:" + lPort + "/");
			while (true)
			{
				// each request on a thread of its own: a page may call a web service of this same host
				ThreadPool.QueueUserWorkItem(Process, oListener.GetContext());
			}
		}

		static void Process(object oContext)
		{
			try
			{
				HttpRuntime.ProcessRequest(new WorkerRequest((HttpListenerContext)oContext));
			}
			catch (Exception oEx)
			{
				Console.Error.WriteLine(oEx.Message);
			}
		}
	}

	// Hands the listener's request (verb, url, headers, body) to ASP.NET and its answer back
	class WorkerRequest : SimpleWorkerRequest
	{
		HttpListenerRequest moRequest;
		HttpListenerResponse moResponse;
		MemoryStream moBody = new MemoryStream(), moOut = new MemoryStream();

		/// <summary>
		/// The page is the URL path without its leading slash and the query loses its '?', so
		/// /forms/reg.aspx?x=1 gives "forms/reg.aspx" and "x=1". The output writer is null because
		/// the overrides below collect the response bytes.
		/// </summary>
		public WorkerRequest(HttpListenerContext oContext) : base(oContext.Request.Url.LocalPath.Substring(1), oContext.Request.Url.Query.TrimStart('?'), null)
		{
			moRequest = oContext.Request;
			moResponse = oContext.Response;
			// The body is copied before the runtime runs, so GetPreloadedEntityBody can return all
			// of it and the preloaded flag can be true.
			moRequest.InputStream.CopyTo(moBody);
		}

		// Mono's SimpleWorkerRequest takes a page's first folder for the file and the rest for PathInfo
		public override string GetFilePath() => GetUriPath();
		public override string GetFilePathTranslated() => Path.Combine(GetAppPathTranslated(), GetUriPath().Substring(1));
		public override string GetPathInfo() => "";
		public override string GetHttpVerbName() => moRequest.HttpMethod;
		public override string GetHttpVersion() => "HTTP/" + moRequest.ProtocolVersion;
		public override string GetRawUrl() => moRequest.RawUrl;
		public override int GetLocalPort() => moRequest.LocalEndPoint.Port;
		public override string GetKnownRequestHeader(int lIndex) => moRequest.Headers[GetKnownRequestHeaderName(lIndex)];
		public override string[][] GetUnknownRequestHeaders() => moRequest.Headers.AllKeys.Where(sName => GetKnownRequestHeaderIndex(sName) < 0).Select(sName => new[] { sName, moRequest.Headers[sName] }).ToArray();
		public override byte[] GetPreloadedEntityBody() => moBody.ToArray();
		public override bool IsEntireEntityBodyIsPreloaded() => true;
		public override void SendStatus(int lStatus, string sDescription) => moResponse.StatusCode = lStatus;
		public override void SendKnownResponseHeader(int lIndex, string sValue) => SendUnknownResponseHeader(GetKnownResponseHeaderName(lIndex), sValue);
		/// <summary>
		/// Output is only buffered because HttpListenerResponse takes no status or header changes
		/// once its stream has been written. Status and headers can therefore arrive in any order
		/// until EndOfRequest.
		/// </summary>
		public override void SendResponseFromMemory(byte[] abData, int lLength) => moOut.Write(abData, 0, lLength);

		public override void SendUnknownResponseHeader(string sName, string sValue)
		{
			// Content-Length is skipped for known and unknown headers alike, because EndOfRequest
			// sets it from the bytes actually buffered.
			if (sName != "Content-Length")
			{
				moResponse.Headers.Add(sName, sValue);
			}
		}

		public override void SendResponseFromFile(string sFile, long lOffset, long lLength)
		{
			byte[] abFile = File.ReadAllBytes(sFile);
			// A negative length means the rest of the file after the offset: a 1000-byte file with
			// offset 200 gives 800 bytes.
			moOut.Write(abFile, (int)lOffset, lLength < 0 ? abFile.Length - (int)lOffset : (int)lLength);
		}

		public override void EndOfRequest()
		{
			moResponse.ContentLength64 = moOut.Length;
			moOut.WriteTo(moResponse.OutputStream);
			moResponse.Close();
		}
	}
}
