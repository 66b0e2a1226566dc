/*
 * Downloads one file over HTTP after bringing up a network connection through the automotive
 * communication services, saves it to disk, and reports progress and completion through events.
 * DownloadFile stores the proxy and URL, marks a download as pending and calls Connect. When the
 * connection reports Connected, OnConnectionStatusChanged runs GetFile on that event's thread.
 * GetFile reads the whole response into a growing in-memory buffer through ReadWithTimeout, writes
 * it under _path, and raises DownloadCompletedEvent with the file path, or with null on failure or
 * timeout. The flags _isDownloading and _download keep a second download or a normal disconnect
 * from starting during a transfer.
 */
using System;
using System.Collections;
using System.Diagnostics; 
using System.Text;
using System.Net;
using System.Security.Cryptography.X509Certificates; 
using System.Security.Cryptography;
using System.IO;
using System.Threading;
using Microsoft.Automotive ;
using Microsoft.Automotive.CommunicationServices ;
using Microsoft.Automotive.Crypto;

namespace downloadManager
{
	public class DownloadManager
	{

		public delegate void ConnectionStatusHandler(object obj, string status);
		public delegate void DownloadCompletedHandler(object obj, string fullFilePath);
		public delegate void DownloadedKBytesHandler(object obj, string KBytes);

		public event DownloadCompletedHandler DownloadCompletedEvent;
		public event DownloadedKBytesHandler DownloadedKBytesEvent;
		public event ConnectionStatusHandler ConnectionStatusEvent ;

		// Class variables
		public Connection _connection = null;

		private string _url = string.Empty;
		private string _path = string.Empty;
		private string _proxy = string.Empty;

		/// <summary>
		/// Only element 0, added in the constructor, is read by Connect.
		/// </summary>
		private ArrayList _networkDestinationArray;

		/// <summary>
		/// _download is true only while GetFile runs; _isDownloading stays true from DownloadFile
		/// until GetFile ends or ForceDisconnection runs.
		/// </summary>
		public bool _download = false;
		private bool _isDownloading = false;
		/// <summary>
		/// Set by the status handler: cleared on every status change and set again only for
		/// Connected, unlike the Connected property, which asks the live connection.
		/// </summary>
		public bool _connected = false;

		public DownloadManager()
		{
			_networkDestinationArray = new ArrayList();
			_networkDestinationArray.Add(new NetworkDestination(new Guid("436EF144-ABCD-4863-A041-8F905A62C572")));
		}

		public void Connect()
		{
            // if connection is already active the function just return
            if (_connected)
            {
                Debug.WriteLine("[DM][DownloadManager.Connect] Already connected!");
                return;
            }
			// Establish network connection
			Debug.WriteLine("[DM][DownloadManager.Connect] Connecting...");
			// Each call creates a fresh Connection; the handler is removed before it is added so
			// that it is attached once.
			_connection = new Microsoft.Automotive.CommunicationServices.Connection((NetworkDestination)_networkDestinationArray[0], ConnectionPriority.High);
			_connection.StatusChanged -= new Microsoft.Automotive.CommunicationServices.ConnectionStatusEventHandler(OnConnectionStatusChanged);
			_connection.StatusChanged +=new Microsoft.Automotive.CommunicationServices.ConnectionStatusEventHandler(OnConnectionStatusChanged);
			_connection.Establish();
		}

		public void Disconnect()
		{
			Debug.WriteLine("[DM][DownloadManager.Disconnect] Disconnecting...");
			// A pending or running download blocks a normal disconnect; ForceDisconnection tears
			// it down anyway.
			if (_isDownloading)
			{
				Debug.WriteLine("[DM][DownloadManager.Disconnect] Download in progress: won't disconnect!");
				return;
			}
			ForceDisconnection();
		}
		
		public void ForceDisconnection()
		{
			Debug.WriteLine("[DM][DownloadManager.ForceDisconnection] Disconnecting...");

			try
			{
				if (_connection != null)
				{
					// Unsubscribing before Release keeps status changes raised during release away
					// from OnConnectionStatusChanged; errors are swallowed so the flags below are
					// always reset.
					_connection.StatusChanged -= new Microsoft.Automotive.CommunicationServices.ConnectionStatusEventHandler(OnConnectionStatusChanged);
					_connection.Release();
					_connection = null;
				}	
			}
			catch
			{
			}
			_connected = false;
			_isDownloading = false;
		}

		public bool Connected
		{
			get
			{
				if (_connection != null)
					return (_connection.Status == ConnectionStatus.Connected);			
				return false;
			}
		}
		

		public string GetDeviceID() 
		{
			string deviceid;

			// start get user credentials context
			Uri uri = new Uri("http://service.example/conv/conv.ccp");	      
			// Create a web request for an XML document. 
			HttpWebRequest webReq = null;
			// The request is never sent; it only carries the credentials, so that the Basic user
			// name for uri can be read back as the device id.
			webReq = (HttpWebRequest)WebRequest.Create("http://www.google.it");
			NetworkCredential credential = new NetworkCredential();
			// asks Agent to add the Agent credentials to http header
			webReq.Credentials = ServiceCredentials.UserNamePassword(null);
			// request Agent's credential, "Basic" means: credentials = (name + ':' + pwd) in clear text
			credential = webReq.Credentials.GetCredential(uri, "Basic");
			deviceid = credential.UserName;
			return deviceid;
		}

		private static byte[] StrToByteArray(string str)
		{
			System.Text.ASCIIEncoding  encoding=new System.Text.ASCIIEncoding();
			return encoding.GetBytes(str);
		}

		private string StreamToString(Stream stream)
		{
			Encoding enc = Encoding.ASCII;
			// Read the response into a Stream object.
			byte[] bufferRead=new byte[512];
			int count = 0;
			// Reads 512-byte chunks until Read returns 0 and decodes each as ASCII; an empty
			// stream yields an empty string.
			int r = stream.Read(bufferRead, 0, 512);
			string mystream ="";
			while (r > 0)
			{
				count+=r;   
				mystream += enc.GetString(bufferRead, 0, r);
				r = stream.Read(bufferRead, 0, 512);
			}
			return mystream;
		}

		private int DisplayPageContent(Stream ReceiveStream)
		{

			Encoding enc = Encoding.ASCII;
			byte[] bufferRead=new byte[512];
			Console.WriteLine ("\r\nPage Content...\r\n");

			int count = 0; // Read 512 bytes at a time.
			// Echoes each chunk to the console with a running total and returns that total, which
			// is 0 for an empty stream.
			int r = ReceiveStream.Read(bufferRead, 0, 512);
			while (r > 0)
			{
				count+=r;
				Console.Write("Bytes read:  {0}",count);
				Console.Write (enc.GetString(bufferRead, 0, r));
				r = ReceiveStream.Read(bufferRead, 0, 512);
			}
			return count;

		}

		private void GetFile(string proxy, string url)
		{
			Uri uri = new Uri(url);

			long t1 = 0;
			long tc = 0;
			
			// An empty _path falls back to \Temp\ and keeps that value for later calls.
			if (_path == "")
				_path = "\\Temp\\";

			// Marks GetFile as running so that a repeated Connected status does not start it
			// again.
			_download = true;

			// ServicePointManager.CertificatePolicy is process-wide, so MyPolicy then applies to
			// every request, not just this one.
			System.Net.ServicePointManager.CertificatePolicy = new MyPolicy();
			
			HttpWebRequest req = null;
			Stream strm = null;
			HttpWebResponse res = null;
			try 
			{

				req = (HttpWebRequest)WebRequest.Create(uri);
					
				req.KeepAlive = true;
				// 300000 ms is five minutes to get the response.
				req.Timeout = 300000;
					
				WebProxy myProxy = new WebProxy(proxy, false);
				Debug.WriteLine("[DM][DownloadManager.GetFile] Proxy address: " +myProxy.Address);
				_isDownloading = true;
				req.Proxy = myProxy;
				
				req.AllowAutoRedirect = true;
				req.AllowWriteStreamBuffering = true;
			
				Debug.WriteLine("[DM][DownloadManager.GetFile] Start downloading " + url + "...");
				// Reqests the timestamp the first time write operation is invoked
				tc = Environment.TickCount;
				res = (HttpWebResponse)req.GetResponse();
				// calculates the total time
				tc = Environment.TickCount - tc;
				// Reqests the timestamp
				t1 = Environment.TickCount;
				strm = res.GetResponseStream();
		
				// The whole file is held in memory; bytes is the free space left after the first
				// count bytes.
				byte[] buffer = new byte[1500000];
				int bytes = buffer.Length;
				int count = 0;
				int kbCount = 0;

				bool download = true;
				while (bytes > 0)
				{
					int res1 = 0;
					// Each read waits up to 120000 ms, which is two minutes.
					bool isReceived = ReadWithTimeout(strm, 120000, buffer, count, bytes, out res1);
					if (res1 == 0) 
						break;
					// A timed-out read that returned fewer than 36000 bytes fails the download; a
					// timed-out read with more is kept and the loop goes on.
					if(!isReceived && (res1 < 36000))
					{
						download = false;
						break;
					}
					count += res1;
					bytes -= res1;
					kbCount += res1;
					// A full buffer doubles: after 1,500,000 bytes it grows to 3,000,000, leaving
					// 1,500,000 free.
					if (bytes == 0)
					{
						byte[] bigger = new byte[buffer.Length * 2];
						Array.Copy(buffer, bigger, count);
						buffer = bigger;
						bytes = buffer.Length - count;
					}

					// Progress is reported after more than 40000 bytes since the last report, as
					// the total in KB: a count of 45000 gives "43".
					if (kbCount > 40000)
					{
						if (DownloadedKBytesEvent != null)
							DownloadedKBytesEvent(this, Convert.ToString(count/1024));
						kbCount = 0;
					}
				};

				string fileName = string.Empty;
				
				if (download)
				{
					string[] arrayStr = url.Split('/');
					fileName = arrayStr[arrayStr.Length-1];
					if (DownloadedKBytesEvent != null)
						DownloadedKBytesEvent(this, Convert.ToString(count/1024));

					using (FileStream file = new FileStream(_path + fileName, FileMode.Create, FileAccess.Write))
					{
						file.Write(buffer, 0, count);
						file.Close();
					}
					
					// Update
                    Debug.WriteLine("[DM][DownloadManager.GetFile] Download complete. " + count + " bytes downloaded.");
					if (DownloadCompletedEvent != null)
						DownloadCompletedEvent(this, _path + fileName);
				}
				else
				{
					Debug.WriteLine("[DM][DownloadManager.GetFile] Download timedout. " + count + " bytes downloaded.");
					if (DownloadCompletedEvent != null)
						DownloadCompletedEvent(this, null);
				}
			}
			catch (WebException e)
			{
				Debug.WriteLine("[DM][DownloadManager.GetFile] Exception: " + e.Message);
				// ProtocolError means the server answered with an error status, so e.Response
				// holds that reply.
				if (e.Status == WebExceptionStatus.ProtocolError)
				{
					HttpWebResponse response = (HttpWebResponse)e.Response;
					Debug.WriteLine("[DM][DownloadManager.GetFile] Authentication Failed, " + response.StatusCode);
					Debug.WriteLine("[DM][DownloadManager.GetFile] Status Code: " + (int)response.StatusCode);
					Debug.WriteLine("[DM][DownloadManager.GetFile] Status Description: " + response.StatusDescription);
				}
				if (DownloadCompletedEvent != null)
					DownloadCompletedEvent(this, null);
			}
			catch (Exception e)
			{
				_download = false;
				Debug.Write("[DM][DownloadManager.GetFile] Exception: " + e.Message);
				if (DownloadCompletedEvent != null)
					DownloadCompletedEvent(this, null);
			}
			finally
			{
				// Cleanup
				try
				{
					// The response is closed only if its stream was obtained, the request is
					// aborted, and cleanup errors are ignored.
					if(strm != null)
						res.Close();
					if (req != null)
						req.Abort();
				}
				catch{}
				t1 = Environment.TickCount - t1;
				// Clearing both flags lets DownloadFile accept the next download.
				_isDownloading = false;
				_download = false;

			}
		}

		private bool ReadWithTimeout(Stream strm, int millisecondsTimeout,
			byte[] buffer, int offset, int count, out int res)
		{
			bool ris = true;
			// Starts an asynchronous read and waits on its handle; on timeout the stream is closed
			// and false is returned, and EndRead is called in both cases to fill res.
			IAsyncResult ar = strm.BeginRead(buffer, offset, count, null, null);
			bool elapsed = ar.AsyncWaitHandle.WaitOne(millisecondsTimeout, false);
			if (!elapsed)
			{
				strm.Close();
				ris = false;
			}
			res = strm.EndRead(ar);
			return ris;
		}

		private void OnConnectionStatusChanged(object sender, Microsoft.Automotive.CommunicationServices.ConnectionStatusEventArgs e)
		{
			try
			{
				Debug.WriteLine("[DM][DownloadManager.OnConnectionStatusChanged] StatusChanged to " + e.Status);
				_connected = false;
				
				switch (e.Status)
				{
					case Microsoft.Automotive.CommunicationServices.ConnectionStatus.Connecting:
					case ConnectionStatus.Establishing:
						// Sleeps one second on the event's thread while the link comes up.
						Thread.Sleep(1000);
                        break;
					case Microsoft.Automotive.CommunicationServices.ConnectionStatus.Connected:
						_connected = true;
						// A pending DownloadFile request runs GetFile here, synchronously, so
						// ConnectionStatusEvent for Connected is raised only after the download
						// ends.
						if (_isDownloading)
							if (!_download)
							{
								Thread.Sleep(1000);
								Debug.WriteLine("[DM][DownloadManager.OnConnectionStatusChanged] GetFile " + _url);
								try
								{
									GetFile(_proxy, _url);
								}
								catch (Exception exc)
								{
									Debug.WriteLine("[DM][DownloadManager.OnConnectionStatusChanged] Exception :" + exc.Message);
								}
							}
							else
								Debug.WriteLine("[DM][DownloadManager.OnConnectionStatusChanged] Download already in progress...");
						break;
				}

				try
				{
					// Notify subscribers
					if (ConnectionStatusEvent != null)
						ConnectionStatusEvent(this, e.Status.ToString());
				}
				catch(Exception exc)
				{
					Debug.WriteLine("[DM][DownloadManager.OnConnectionStatusChanged] Exception :" + exc.Message);
				}
			}
			catch(Exception exc)
			{
				Debug.WriteLine("[DM][DownloadManager.OnConnectionStatusChanged] Exception :" + exc.Message);
			}
		}		

        public bool DownloadFile(string proxy, string url)
        {
			if (_isDownloading)
			{
				Debug.WriteLine("[DM][DownloadManager.DownloadFile] Another file is being downloaded... can't download " + url);
				return false;
			}

			// _isDownloading is false here, so Disconnect releases any existing connection before
			// a new one is made for this download.
			Disconnect();

			Debug.WriteLine("[DM][DownloadManager.DownloadFile] Connecting to download " + url + "...");

			_isDownloading = true;

			_url = url;
			_proxy = proxy;

			// True means only that the connection was requested; the outcome arrives later through
			// DownloadCompletedEvent.
			Connect();

			return true;
        }
    }

    /// <summary>
    /// GetFile installs this policy in ServicePointManager, and its check decides whether a server
    /// certificate is accepted.
    /// </summary>
    public class MyPolicy: ICertificatePolicy
    {
        public bool CheckValidationResult(ServicePoint srvPoint, X509Certificate certificate, WebRequest request, int certificateProblem)
        {
            // Accept only certificates without validation problems
            return certificateProblem == 0;
        }
    }
}
