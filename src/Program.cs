/*
 * Reads printer addresses from iplst.txt, queries each one over SNMP for serial number, model,
 * total page count and an HP color page count, and writes one CSV row per printer to
 * 4oaresult.csv. Main loads appsettings.json into the static community name and timeout, which
 * mySnmp reads on every query. mySnmp returns reply variables as "ip,oid,value" strings after
 * passing both the OID and the value through StringReplace, and Main picks out fields by markers
 * such as #Model#, so StringReplace.csv must map the queried OIDs to those markers. A printer gets
 * a row only when its first query returns at least one variable.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading;
using MailKit.Net.Smtp;
using Microsoft.Extensions.Configuration;
using MimeKit;
using Snmp.Core;
using Snmp.Core.Messaging;
using Snmp.Core.Security;

namespace PrtPagecount
{
	class Program
	{
		static string SnmpCommunityName = string.Empty;
		/// <summary>
		/// Timeout in milliseconds, derived from the configured seconds in Main.
		/// </summary>
		static int iTimeOut;
		public static IConfiguration Configuration { get; set; }

		static void Main(string[] args)
		{
			
			try
			{
				Console.WriteLine("Meterline - HP printer Meter Read Tool");

				Configuration = new ConfigurationBuilder().SetBasePath(Directory.GetCurrentDirectory()).AddJsonFile("appsettings.json").Build();
				SnmpCommunityName = Configuration["SnmpCommunityName"];
				// The setting is in seconds, for example "5" gives 5000 ms here.
				iTimeOut = Convert.ToInt32(Configuration["TimeOut"])*1000;
				// appsettings.json is read from the launch directory, but from here on iplst.txt,
				// the result CSV and StringReplace.csv resolve against the executable's folder.
				Directory.SetCurrentDirectory(Path.GetDirectoryName(Assembly.GetEntryAssembly().Location));
				if (File.Exists("4oaresult.csv"))
				{
					File.Delete("4oaresult.csv");
				}
				List<string> result = new List<string>();
				result.Add("Date,Serial Number,Model,Total Read,Color Read");
				string line = "";
				using (StreamReader sr = new StreamReader("iplst.txt"))
				{
					while ((line = sr.ReadLine()) != null)
					{
						// Skips blank or very short lines; anything of five characters or fewer is
						// never queried.
						if (line.Length>5) {
							Console.WriteLine(line);
							List<string> subresult = new List<string>();
							subresult.AddRange(
								mySnmp(line,
									new List<string>
									{
										"1.3.6.1.2.1.43.5.1.1.17.1" /* Printer Serial Number*/
										, "1.3.6.1.2.1.25.3.2.1.3.1" /* model */
										, "1.3.6.1.2.1.43.10.2.1.4.1.1" /* Page Count Meter Read*/
									}
								)
							);
							// mySnmp returns an empty list on a bad address, timeout or SNMP
							// error, so the color query and the CSV row are only produced for
							// printers that answered the first request.
							if (subresult.Count>0)
							{
								subresult.AddRange
								(
									mySnmp(line,
										new List<string>
										{
											"1.3.6.1.4.1.11.2.3.9.4.2.1.4.1.2.7.0" /* Color Page Count Meter Read*/
										}
									)
								);
								string serial = string.Empty;
								string model = string.Empty;
								string total = string.Empty;
								string color = string.Empty;

								// Every entry has the form "ip,oid-or-label,value" with inner
								// commas already turned into semicolons, so index 0 is the address
								// and index 2 the value; for example "<ip>,#Total Read#,12345"
								// sets total to "12345".
								var ip = subresult[0].Split(',')[0];
								foreach (var str in subresult)
								{
									if (str.IndexOf("#Model#") > -1)
									{
										model = str.Split(',')[2];
									}
									if (str.IndexOf("#Serial Number#") > -1)
									{
										serial = str.Split(',')[2];
									}
									if (str.IndexOf("#Total Read#") > -1)
									{
										total = str.Split(',')[2];
									}
									if (str.IndexOf("#Color Read#") > -1)
									{
										color = str.Split(',')[2];
									}
								}

								// Without a mapped serial number, the printer's address identifies
								// the row instead.
								if (serial == "")
								{
									serial = ip;
								}
								result.Add(DateTime.Now.ToString("yyyy-MM-dd-HH:mm") + "," + serial + "," + model + "," + total + "," + color);
							}
						
							Console.WriteLine();
						}
						// The whole CSV is rewritten after each input line, so rows already
						// gathered stay on disk even if a later printer throws and ends the loop.
						File.WriteAllLines("4oaresult.csv", result);
					}
				}
			} catch (Exception ex)
			{
				// Any exception not handled in mySnmp stops processing of the remaining addresses.
				Console.WriteLine(ex.Message);
			}

			Console.WriteLine("done!");
			Thread.Sleep(2000);
		}

		static void sendmail()
		{
			try
			{
				string _from = "demo@mailer.example";
				string _fromname = "Email from ASP.NET Core 1.1";
				string _to = "recipient@mailer.example";
				string _toname = "Microsoft ASP.NET Core";
				string _subject = "Hello World - Sending email using ASP.NET Core 1.1";

				string _body = "ASP.NET Core was previously called ASP.NET 5. It was renamed in January 2016. It supports cross-platform frameworks ( Windows, Linux, Mac ) for building modern cloud-based internet-connected applications like IOT, web apps, and mobile back-end.";
				string _smtpserver = "10.0.0.6";
				int _smtpport = 25;
				MimeMessage message = new MimeMessage();
				message.From.Add(new MailboxAddress(_fromname, _from));
				message.To.Add(new MailboxAddress(_toname, _to));
				message.Subject = _subject;

				var builder = new BodyBuilder();

				builder.TextBody = _body;
				string content = "Hello word\ntest 123";
				MemoryStream myMemoryStream = new MemoryStream(Encoding.UTF8.GetBytes(content));
		
				builder.Attachments.Add("test.txt", myMemoryStream);
				message.Body = builder.ToMessageBody();

				using (var client = new SmtpClient())
				{
					client.Connect(_smtpserver, _smtpport, false);
					client.Send(message);
					Console.WriteLine("The mail has been sent successfully !!");
					client.Disconnect(true);
				}
			}
			catch (Exception ex)
			{
				throw ex;
			}
		}

		/// <summary>
		/// Sends one SNMP Get for all OIDs in extra to UDP port 161 of prtIp and returns each reply
		/// variable as "prtIp,id,data". SnmpException and SocketException are printed and yield
		/// whatever was collected, usually an empty list; other exceptions reach the caller.
		/// </summary>
		static List<string> mySnmp(string prtIp, List<string> extra)
		{
			List<string> result = new List<string>();
			string community = SnmpCommunityName;
			int nVersion = 0;
			VersionCode version = 0;
			int time = iTimeOut;
			Levels level = Levels.Reportable;
			string userName = string.Empty;
			string authenticationName = string.Empty;
			string authenticationPassphrase = string.Empty;
			string privacyName = string.Empty;
			string privacyPassphrase = string.Empty;
			bool debug = false;

			if (nVersion != 0)
			{
				Console.WriteLine(Assembly.GetEntryAssembly().GetName().Version);
				return result;
			}

			
			IPAddress ip;
			// A failed parse leaves ip null, so any string that is not a literal IP address is
			// rejected here and no host name lookup is tried.
			if (!IPAddress.TryParse(prtIp, out ip) && ip == null)
			{
				Console.WriteLine("invalid host or wrong IP address found: " + prtIp);
				return result;
			}

			try
			{
				

				List<Variable> variables = new List<Variable>();
				for (int i = 0; i < extra.Count; i++)
				{
					Variable v = new Variable(new Oid(extra[i]));
					variables.Add(v);
				}

				IPEndPoint endpoint = new IPEndPoint(ip, 161);

				if (version != VersionCode.V3)
				{
					IList<Variable> reply = Messenger.Get(version, endpoint, new OctetString(community), variables, time);
			
					foreach (var v in reply)
					{
						Console.WriteLine(StringReplace("" + v.Id) + " : " + StringReplace("" + v.Data));
						// Commas in the mapped OID and value are replaced with semicolons so each
						// entry always splits into exactly three fields in Main.
						result.Add(prtIp +","+ StringReplace("" + v.Id).Replace(",", ";") + "," + StringReplace("" + v.Data).Replace(",", ";"));
					}
					return result;
				}

				// v3 request
				if (string.IsNullOrEmpty(userName))
				{
					Console.WriteLine("User name need to be specified for v3.");
					return result;
				}
				IAuthenticationProvider auth = level.HasFlag(Levels.Authentication) ? GetAuthenticationProviderByName(authenticationName, authenticationPassphrase) : DefaultAuthenticationProvider.Instance;
				IPrivacyProvider priv = level.HasFlag(Levels.Privacy) ? new DESPrivacyProvider(new OctetString(privacyPassphrase), auth) : new DefaultPrivacyProvider(auth);

				// first inform request may receive no response.
				ReportMessage report = Messenger.GetNextDiscovery(SnmpType.GetRequestPdu)
					.GetResponse(time, endpoint);
				GetRequestMessage request = new GetRequestMessage(
					VersionCode.V3,
					Messenger.NextMessageId,
					Messenger.NextRequestId,
					new OctetString(userName),
					variables,
					priv,
					Messenger.MaxMessageSize,
					report);

				ISnmpMessage reply2 = request.GetResponse(time, endpoint);
				if (debug)
				{
					Console.WriteLine("Request message bytes:");
					Console.WriteLine(ByteTool.Convert(request.ToBytes()));

					Console.WriteLine("Response message bytes:");
					Console.WriteLine(ByteTool.Convert(reply2.ToBytes()));
				}

				// A report reply with the NotInTimeWindow code means the agent's clock data was
				// out of date; the request is rebuilt from that report and sent once more, while
				// any other report code ends the query.
				if (reply2 is ReportMessage)
				{
					if (reply2.Pdu().Variables.Count == 0)
					{
						Console.WriteLine("wrong report message received");
						return result;
					}
					Oid report_code = reply2.Pdu().Variables[0].Id;
					if (report_code != Messenger.NotInTimeWindow)
					{
						Console.WriteLine(Messenger.GetErrorMessage(report_code));
						return result;
					}

					request = new GetRequestMessage(
						VersionCode.V3,
						Messenger.NextMessageId,
						Messenger.NextRequestId,
						new OctetString(userName),
						variables,
						priv,
						Messenger.MaxMessageSize,
						reply2);

					reply2 = request.GetResponse(time, endpoint);
				}
				else if (reply2.Pdu().ErrorStatus.ToInt32() != 0)
				{
					throw ErrorException.Create(
						"error in response",
						endpoint.Address,
						reply2);
				}

				for (int i = 0; i < reply2.Pdu().Variables.Count; i++)
				{
					Console.WriteLine(reply2.Pdu().Variables[i]);
				}
			}
			catch (SnmpException ex)
			{
				Console.WriteLine(ex);
				return result;
			}
			catch (SocketException ex)
			{
				Console.WriteLine(ex);
				return result;
			}

			return result;
		}

		/// <summary>
		/// Looks up source in StringReplace.csv, reopening the file on every call: each line is
		/// split on commas with empty fields dropped, and the first line whose first field matches
		/// source ignoring case supplies the second field. For example the line
		/// "1.3.6.1.2.1.25.3.2.1.3.1,#Model#" turns that OID text into "#Model#". With no file or
		/// no match, source comes back unchanged.
		/// </summary>
		static string StringReplace(string source)
		{
			string target = source;
			if (File.Exists("StringReplace.csv"))
			{
				string line = "";
				using (StreamReader sr = new StreamReader("StringReplace.csv"))
				{
					while ((line = sr.ReadLine()) != null)
					{
						var stredit = line.Split(new[] {','},StringSplitOptions.RemoveEmptyEntries);
						if (stredit.Length>1)
						{
							if (stredit[0].ToLower() == source.ToLower())
							{
								target = stredit[1];
								break;
							}
						}
					}//while
				}//using
			}
			return target;
		}

		public static string Base64Encode(string plainText)
		{
			var plainTextBytes = System.Text.Encoding.UTF8.GetBytes(plainText);
			return System.Convert.ToBase64String(plainTextBytes);
		}

		/// <summary>
		/// Reverses Base64Encode through UTF-8; input that is not valid Base64 makes
		/// FromBase64String throw a FormatException.
		/// </summary>
		public static string Base64Decode(string base64EncodedData)
		{
			var base64EncodedBytes = System.Convert.FromBase64String(base64EncodedData);
			return System.Text.Encoding.UTF8.GetString(base64EncodedBytes);
		}


		/// <summary>
		/// Matches "MD5" or "SHA" ignoring case and wraps the passphrase in the matching provider;
		/// any other name throws ArgumentException.
		/// </summary>
		static IAuthenticationProvider GetAuthenticationProviderByName(string authentication, string phrase)
		{
			if (authentication.ToUpperInvariant() == "MD5")
			{
				return new MD5AuthenticationProvider(new OctetString(phrase));
			}

			if (authentication.ToUpperInvariant() == "SHA")
			{
				return new SHA1AuthenticationProvider(new OctetString(phrase));
			}
			throw new ArgumentException("unknown name", "authentication");
		}
	}
}
