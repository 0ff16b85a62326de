/*
 * Runs a blocking HTTP/1.0 server that answers GET /version and POST /group/<name> with JSON. In
 * Run, each accepted connection is handled fully before the next one is accepted. ReadLine reads
 * the request line and headers, and ReadContents reads a body of Content-Length bytes. For a
 * grouping request, the JSON body is copied field by field into a Falldaten object, handed to the
 * grouper, and the Result is rendered through the Kv helpers. The single grouper built in the
 * constructor is shared by all requests, and SetRelease is called on it before every grouping; Run
 * never returns.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Globalization;

namespace splg
{

public class Service
{
	/// <summary>
	/// The grouper is created from the license file first, because both directory setters act on
	/// the instance it returns.
	/// </summary>
	public Service(string licfile, string defdir, string sldir)
	{
		grouper = Grouper.Create(licfile);
		grouper.SetDefdir(defdir);
		grouper.SetSldir(sldir);
	}
	public void SetHostname(string hostname) { this.hostname = hostname; }
	public void SetPort(int port) { this.port = port; }
	public void SetBacklog(int backlog) { this.backlog = backlog; }

	public void Run()
	{
		IPEndPoint endpoint;
		try { endpoint = new IPEndPoint(IPAddress.Parse(hostname), port); }
		catch (FormatException)
		{
			endpoint = new IPEndPoint(
				Dns.GetHostEntry(hostname).AddressList[0], port);
		}
		TcpListener tcplsn = new TcpListener(endpoint);
		tcplsn.Start(backlog);
		Console.Out.WriteLine(
			"SPLG-Grouper REST-Service running on: " + endpoint);
		while (true)
		{
			// Connections are served one at a time on this thread, so a client that sends slowly
			// delays every client queued behind it.
			NetworkStream strm = tcplsn.AcceptTcpClient().GetStream();
			try
			{
				/* parse http request */
				string[] requestLine = ReadLine(strm).Split(" ");
				string reqmethod = requestLine[0];
				string requrl = requestLine[1];
				Dictionary<string, string> reqparams =
					new Dictionary<string, string>();
				string ln = ReadLine(strm);
				// ReadLine keeps the trailing CRLF, so an empty line arrives as exactly "\r\n" and
				// marks the end of the headers.
				while (ln != "\r\n")
				{
					// Strips the CRLF and splits at the first colon, skipping one character after
					// it. "Content-Length: 42" becomes key "content-length" and value "42". A
					// repeated header overwrites the earlier one.
					ln = ln.Substring(0, ln.Length - 2);
					int index = ln.IndexOf(':');
					string key = ln.Substring(0, index).ToLower();
					string value = ln.Substring(index + 2);
					reqparams[key] = value;
					ln = ReadLine(strm);
				}
				string contents = "";
				if (reqparams.ContainsKey("content-length"))
				{
					// Without a Content-Length header the body is not read and stays empty.
					int length = int.Parse(reqparams["content-length"]);
					contents = ReadContents(strm, length);
				}
				/* process http request */
				if (reqmethod == "GET")
				{
					if (requrl == "/version")
					{
						SendResponse(
							strm, "{\"version\": \"" + Version.Get() + "\"}");
					}
					else
					{
						SendStatus(strm, 404);
					}
				}
				else if (reqmethod == "POST")
				{
					// The body is parsed for every POST before the URL is checked. A body that
					// fails to parse therefore yields 500 from the outer catch, even on a path
					// that would otherwise get 404.
					JsonObject json = new JsonParser(contents).ParseObject();
					if (requrl.StartsWith("/group/"))
					{
						string relname = requrl.Substring("/group/".Length);
						try
						{
							// The URL suffix after "/group/" names the release. Any exception
							// inside this try yields 403 when its message starts with "License",
							// and 400 otherwise.
							grouper.SetRelease(relname);
							Falldaten fd = new Falldaten();
							fd.burnr = json.GetString("burnr", "");
							fd.plz = json.GetString("plz", "");
							fd.standort = json.GetString("standort", "");
							fd.wohnkanton = json.GetString("wohnkanton", "");
							if (json.HasEntry("falltyp"))
							{
								// "a:b:c" fills the three fields in order. A value with fewer than
								// two colons throws IndexOutOfRangeException and leads to a 400.
								string[] falltyp = json.GetString(
									"falltyp", "::").Split(':');
								fd.statistikfall = falltyp[0];
								fd.behandlungsart = falltyp[1];
								fd.tarifsystem = falltyp[2];
							}
							fd.fallid = json.GetString("fallid", "");
							fd.agey = json.GetString("agey", "");
							fd.aged = json.GetString("aged", "");
							fd.ssw = json.GetString("ssw", "");
							fd.ggw = json.GetString("ggw", "");
							fd.dmb = json.GetString("dmb", "");
							fd.freiwilligkeit = json.GetString(
								"freiwilligkeit", "");
							fd.austritt = json.GetString("austritt", "");
							if (json.HasEntry("diagnosen"))
							{
								foreach (JsonValue dv in
									json.GetList("diagnosen"))
								{
									JsonObject diag = dv.AsObject();
									FalldatenDiagnose fdd =
										new FalldatenDiagnose();
									fdd.code = diag.GetString("code", "");
									fdd.zusatz = diag.GetString("zusatz", "");
									fdd.seitigkeit = diag.GetString(
										"seitigkeit", "");
									fdd.rang = diag.GetInt("rang", 0);
									fd.diagnosen.Add(fdd);
								}
							}
							if (json.HasEntry("behandlungen"))
							{
								foreach (JsonValue bv in
									json.GetList("behandlungen"))
								{
									JsonObject beh = bv.AsObject();
									FalldatenBehandlung fdb =
										new FalldatenBehandlung();
									fdb.code = beh.GetString("code", "");
									fdb.seitigkeit = beh.GetString(
										"seitigkeit", "");
									fdb.ambExt = beh.GetString("ambext", "");
									fdb.beginn = beh.GetString("beginn", "");
									fdb.rang = beh.GetInt("rang", 0);
									// The list is replaced only when the key is present. Entries
									// without a gln are skipped, and funktion and zulassung
									// default to "1".
									if (beh.HasEntry("operateure"))
									{
										fdb.operateure = 
											new List<FalldatenOperateur>();
										foreach (JsonValue opv in
											beh.GetList("operateure"))
										{
											JsonObject op = opv.AsObject();
											if (op.HasEntry("gln"))
											{
												FalldatenOperateur fop =
													new FalldatenOperateur();
												fop.gln = op.GetString("gln", "");
												fop.funktion = op.GetString(
													"funktion", "1");
												fop.zulassung = op.GetString(
													"zulassung", "1");
												fdb.operateure.Add(fop);
											}
										}
									}
									fd.behandlungen.Add(fdb);
								}
							}
							if (json.HasEntry("bewegungen"))
							{
								foreach (JsonValue bwv in
									json.GetList("bewegungen"))
								{
									JsonObject bew = bwv.AsObject();
									FalldatenPatientenbewegung fdp =
										new FalldatenPatientenbewegung();
									fdp.beginn = bew.GetString("beginn", "");
									fdp.ende = bew.GetString("ende", "");
									fdp.art = bew.GetString("art", "");
									fdp.burnr = bew.GetString("burnr", "");
									fd.bewegungen.Add(fdp);
								}
							}
							Result rslt = grouper.Group(fd);
							string result = "{"
								+ Kv("splg", rslt.splg) + ", "
								+ Kv("quer", rslt.quer) + ", "
								+ Kv("mfzs", rslt.mfzs) + ", "
								+ Kv("mfzo", rslt.mfzo) + ", "
								+ KvPts("points", rslt.points) + ", "
								+ Kv("lactrl", rslt.lactrl) + ", "
								+ Kv("lactrlcodes", rslt.lactrlcodes) + ", "
								+ Kv("notes", rslt.notes) + ", "
								+ Kv("errorcode", rslt.GetErrorCode()) + ", "
								+ "\"configuration\": {"
								+ Kv("defversion", rslt.defversion) + ", "
								+ Kv("spitallisten", rslt.spitallisten)
								+ "}}";
							SendResponse(strm, result);
						}
						catch (Exception e)
						{
							Console.Out.WriteLine(e);
							if (e.Message.StartsWith("License"))
							{
								SendStatus(strm, 403);
							}
							else
							{
								SendStatus(strm, 400);
							}
						}
					}
					else
					{
						SendStatus(strm, 404);
					}
				}
				else
				{
					SendStatus(strm, 405);
				}
			}
			catch (Exception)
			{
				/* catch-all for all exceptions raised during processing */
				try { SendStatus(strm, 500); }
				catch (IOException) { /* the client is gone */ }
			}
			// The stream is closed after every request, whatever the outcome, so each connection
			// carries exactly one exchange.
			strm.Close();
		}
	}


	/* Sending HTTP responses */
	private void SendResponse(NetworkStream strm, string contents)
	{
		// Wraps the result in an envelope, for example {"status": 200, "text": "OK", "result":
		// {...}}. Content-Length is the UTF-8 byte count, not the character count.
		string response = "{"
			+ "\"status\": 200, "
			+ "\"text\": \"OK\", "
			+ "\"result\": " + contents
			+ "}";
		byte[] bytes = Encoding.UTF8.GetBytes(response);
		WriteLine(strm, "HTTP/1.0 200 OK");
		WriteLine(strm, "Content-Type: application/json");
		WriteLine(strm, "Content-Length: " + bytes.Length);
		WriteLine(strm, "");
		strm.Write(bytes);
	}
	private void SendStatus(NetworkStream strm, int status)
	{
		// Any code not listed, 500 included, is answered as 500 Internal Server Error.
		switch (status)
		{
			case 200: SendStatus(strm, 200, "OK"); break;
			case 400: SendStatus(strm, 400, "Bad Request"); break;
			case 403: SendStatus(strm, 403, "Forbidden"); break;
			case 404: SendStatus(strm, 404, "Not Found"); break;
			case 405: SendStatus(strm, 405, "Method Not Allowed"); break;
			default: SendStatus(strm, 500, "Internal Server Error"); break;
		}
	}
	private void SendStatus(NetworkStream strm, int status, string msg)
	{
		// Sends no Content-Length or Content-Type, so the client learns where the body ends only
		// when the connection closes.
		WriteLine(strm, "HTTP/1.0 " + status + " " + msg);
		WriteLine(strm, "");
		WriteLine(strm, "{"
			+ Kv("status", status) + ", "
			+ Kv("text", msg)
			+ "}");
	}
	/// <summary>
	/// Reads one byte at a time until a CR is directly followed by an LF, and returns the line with
	/// that CRLF included. At end of stream it returns whatever was read, possibly an empty string.
	/// </summary>
	private string ReadLine(NetworkStream strm)
	{
		MemoryStream element = new MemoryStream();
		int c = strm.ReadByte();
		bool crReceived = false;
		while (c != -1)
		{
			element.WriteByte((byte)c);
			if (c == 13) { crReceived = true; }
			else if (c == 10 && crReceived) { break; }
			else { crReceived = false; }
			c = strm.ReadByte();
		}
		return Encoding.UTF8.GetString(element.ToArray());
	}
	/// <summary>
	/// Reads at most length bytes and stops early at end of stream. The count is in bytes, matching
	/// Content-Length, and the bytes are decoded as UTF-8 only after all of them are read.
	/// </summary>
	private string ReadContents(NetworkStream strm, int length)
	{
		MemoryStream element = new MemoryStream();
		for (int i = 0; i < length; i++)
		{
			int c = strm.ReadByte();
			if (c == -1) { break; }
			element.WriteByte((byte)c);
		}
		return Encoding.UTF8.GetString(element.ToArray());
	}
	private void WriteLine(NetworkStream strm, string line)
	{
		line += "\r\n";
		byte[] bytes = Encoding.UTF8.GetBytes(line);
		strm.Write(bytes);
	}

	/* utilities for building a json response */
	private string Kv(string key, int value)
		{ return "\"" + key + "\": " + value; }
	/// <summary>
	/// Always one decimal place with a dot separator: 3.14159 becomes 3.1.
	/// </summary>
	private string Kv(string key, double value)
		{ return "\"" + key + "\": " + value.ToString(
			"F1", CultureInfo.InvariantCulture); }
	private string Kv(string key, string value)
		{ return "\"" + key + "\": \"" + value + "\""; }
	private string Kv(string key, SortedSet<string> value)
		{ return Kv(key, new List<string>(value)); }
	/// <summary>
	/// Each entry becomes an object with gln, splg taken from the lg field, and points.
	/// </summary>
	private string KvPts(string key, List<MFZOPoints> value)
	{
		List<string> jsons = new List<string>();
		foreach (MFZOPoints p in value)
		{
			jsons.Add("{"
				+ Kv("gln", p.gln) + ", "
				+ Kv("splg", p.lg) + ", "
				+ Kv("points", p.points)
				+ "}");
		}
		return "\"" + key + "\": [" + string.Join(", ", jsons) + "]";
	}
	/// <summary>
	/// ["a", "b"] renders as "key": ["a", "b"], and an empty list renders as "key": [].
	/// </summary>
	private string Kv(string key, List<string> value)
	{
		StringBuilder sb = new StringBuilder();
		sb.Append("\"").Append(key).Append("\": [");
		if (value.Count > 0)
		{
			for (int i = 0; i < value.Count - 1; i++)
			{
				string v = value[i];
				sb.Append("\"").Append(v).Append("\", ");
			}
			sb.Append("\"").Append(value[value.Count - 1]).Append("\"");
		}
		sb.Append("]");
		return sb.ToString();
	}

	private string hostname = "127.0.0.1";
	private int port = 8080;
	/// <summary>
	/// The default backlog is the integer value of the MaxConnections socket option enum member.
	/// </summary>
	private int backlog = (int)SocketOptionName.MaxConnections;
	private Grouper grouper;
}

}
