// Stand-in for the SNMP library that PrtPagecount uses, which no package registry here serves.
// It holds only the members that Program.cs calls. Messenger.Get hands its GET to net-snmp's
// snmpget (Debian package snmp); SNMPv3 is not supported, so the members of the v3 branch only
// exist and their network calls throw an SnmpException.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Net;
using System.Net.Sockets;

namespace Snmp.Core
{
	public enum VersionCode
	{
		V1 = 0,
		V3 = 3
	}

	public enum SnmpType
	{
		GetRequestPdu
	}

	public class SnmpException : Exception
	{
		public SnmpException(string message) : base(message)
		{
		}
	}

	public sealed class Oid
	{
		readonly string text;

		public Oid(string text)
		{
			this.text = text;
		}

		public override string ToString()
		{
			return text;
		}
	}

	public sealed class OctetString
	{
		readonly string text;

		public OctetString(string text)
		{
			this.text = text;
		}

		public override string ToString()
		{
			return text;
		}
	}

	public sealed class Integer32
	{
		readonly int value;

		public Integer32(int value)
		{
			this.value = value;
		}

		public int ToInt32()
		{
			return value;
		}
	}

	public sealed class Variable
	{
		public Variable(Oid id) : this(id, null)
		{
		}

		public Variable(Oid id, OctetString data)
		{
			Id = id;
			Data = data;
		}

		public Oid Id { get; private set; }

		public OctetString Data { get; private set; }
	}

	public static class ByteTool
	{
		public static string Convert(byte[] buffer)
		{
			return BitConverter.ToString(buffer).Replace("-", " ");
		}
	}
}

namespace Snmp.Core.Messaging
{
	public static class Messenger
	{
		public static readonly Oid NotInTimeWindow = new Oid("1.3.6.1.6.3.15.1.1.2.0");
		public static readonly int MaxMessageSize = 65507;
		static int lastId;

		public static int NextMessageId
		{
			get { return System.Threading.Interlocked.Increment(ref lastId); }
		}

		public static int NextRequestId
		{
			get { return System.Threading.Interlocked.Increment(ref lastId); }
		}

		/// <summary>
		/// Runs one snmpget for all the variables. A non-zero exit, such as a timeout or an agent's
		/// error, becomes an SnmpException carrying snmpget's message.
		/// </summary>
		public static IList<Variable> Get(VersionCode version, IPEndPoint endpoint, OctetString community, IList<Variable> variables, int timeout)
		{
			ProcessStartInfo start = new ProcessStartInfo("snmpget");
			start.RedirectStandardOutput = true;
			start.RedirectStandardError = true;
			start.ArgumentList.Add(version == VersionCode.V1 ? "-v1" : "-v2c");
			start.ArgumentList.Add("-c");
			start.ArgumentList.Add(community.ToString());
			start.ArgumentList.Add("-t");
			start.ArgumentList.Add((timeout / 1000.0).ToString(CultureInfo.InvariantCulture));
			foreach (string option in new[] { "-r", "0", "-On", "-Oq", "-Cf" })
			{
				start.ArgumentList.Add(option);
			}
			start.ArgumentList.Add(endpoint.AddressFamily == AddressFamily.InterNetworkV6
				? "udp6:[" + endpoint.Address + "]:" + endpoint.Port
				: "udp:" + endpoint.Address + ":" + endpoint.Port);
			foreach (Variable v in variables)
			{
				start.ArgumentList.Add(v.Id.ToString());
			}

			using (Process snmpget = Process.Start(start))
			{
				var error = snmpget.StandardError.ReadToEndAsync();
				string output = snmpget.StandardOutput.ReadToEnd();
				snmpget.WaitForExit();
				if (snmpget.ExitCode != 0)
				{
					throw new SnmpException(error.Result.Trim());
				}

				List<Variable> result = new List<Variable>();
				foreach (string line in output.Split('\n', StringSplitOptions.RemoveEmptyEntries))
				{
					// A line is ".oid value"; a string value stands in quotes.
					string[] parts = line.Split(' ', 2);
					string data = parts.Length > 1 ? parts[1] : string.Empty;
					if (data.Length > 1 && data.StartsWith('"') && data.EndsWith('"'))
					{
						data = data.Substring(1, data.Length - 2);
					}
					result.Add(new Variable(new Oid(parts[0].TrimStart('.')), new OctetString(data)));
				}
				return result;
			}
		}

		public static Discovery GetNextDiscovery(SnmpType type)
		{
			return new Discovery();
		}

		public static string GetErrorMessage(Oid id)
		{
			return "report " + id;
		}

		internal static SnmpException NoV3()
		{
			return new SnmpException("SNMPv3 is not supported by the Snmp.Core stand-in");
		}
	}

	public sealed class Discovery
	{
		public ReportMessage GetResponse(int timeout, IPEndPoint receiver)
		{
			throw Messenger.NoV3();
		}
	}

	public sealed class SnmpPdu
	{
		public IList<Variable> Variables { get; } = new List<Variable>();

		/// <summary>
		/// ErrorStatus is a fixed 0 in this stub, whereas a real response PDU carries the error
		/// status the agent sent.
		/// </summary>
		public Integer32 ErrorStatus { get; } = new Integer32(0);
	}

	public interface ISnmpMessage
	{
		byte[] ToBytes();

		SnmpPdu Pdu();
	}

	public sealed class ReportMessage : ISnmpMessage
	{
		ReportMessage()
		{
		}

		public byte[] ToBytes()
		{
			// ToBytes gives an empty array in this stub, whereas a real SNMP message gives its
			// encoded bytes.
			return new byte[0];
		}

		public SnmpPdu Pdu()
		{
			return new SnmpPdu();
		}
	}

	public sealed class GetRequestMessage
	{
		/// <summary>
		/// The constructor ignores every argument in this stub, whereas a real request keeps them
		/// to build and encode its message.
		/// </summary>
		public GetRequestMessage(VersionCode version, int messageId, int requestId, OctetString userName, IList<Variable> variables, Security.IPrivacyProvider privacy, int maxMessageSize, ISnmpMessage report)
		{
		}

		public byte[] ToBytes()
		{
			// ToBytes gives an empty array in this stub, whereas a real request gives its encoded
			// bytes.
			return new byte[0];
		}

		public ISnmpMessage GetResponse(int timeout, IPEndPoint receiver)
		{
			throw Messenger.NoV3();
		}
	}

	public sealed class ErrorException : SnmpException
	{
		ErrorException(string message) : base(message)
		{
		}

		public static ErrorException Create(string message, IPAddress agent, ISnmpMessage body)
		{
			return new ErrorException(message + " from " + agent);
		}
	}
}

namespace Snmp.Core.Security
{
	[Flags]
	public enum Levels
	{
		Authentication = 1,
		Privacy = 2,
		Reportable = 4
	}

	public interface IAuthenticationProvider
	{
	}

	public sealed class DefaultAuthenticationProvider : IAuthenticationProvider
	{
		public static readonly DefaultAuthenticationProvider Instance = new DefaultAuthenticationProvider();
	}

	public sealed class MD5AuthenticationProvider : IAuthenticationProvider
	{
		/// <summary>
		/// The passphrase is ignored in this stub, whereas a real provider derives its key from it.
		/// </summary>
		public MD5AuthenticationProvider(OctetString phrase)
		{
		}
	}

	public sealed class SHA1AuthenticationProvider : IAuthenticationProvider
	{
		public SHA1AuthenticationProvider(OctetString phrase)
		{
		}
	}

	public interface IPrivacyProvider
	{
	}

	public sealed class DefaultPrivacyProvider : IPrivacyProvider
	{
		public DefaultPrivacyProvider(IAuthenticationProvider auth)
		{
		}
	}

	public sealed class DESPrivacyProvider : IPrivacyProvider
	{
		/// <summary>
		/// The passphrase and the authentication provider are ignored in this stub, whereas a real
		/// privacy provider derives its key from them.
		/// </summary>
		public DESPrivacyProvider(OctetString phrase, IAuthenticationProvider auth)
		{
		}
	}
}
