using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Xunit;

namespace PrtPagecount.Tests
{
	/// <summary>Starts the stand-in printers of stubs/printers and stops them when the tests are done.</summary>
	public sealed class Printers : IDisposable
	{
		public static readonly string Tests = Path.Combine("tests", "PrtPagecount.Tests");
		/// <summary>
		/// Root is the part of the test build path before tests/PrtPagecount.Tests, so the tests
		/// must run from a build output under that path.
		/// </summary>
		public static readonly string Root = AppContext.BaseDirectory.Substring(0, AppContext.BaseDirectory.IndexOf(Tests));
		readonly Process[] agents;

		public Printers()
		{
			agents = new[] { Start("color.conf", "127.0.0.2"), Start("mono.conf", "127.0.0.3") };
		}

		static Process Start(string config, string address)
		{
			// -f keeps snmpd in the foreground, so this Process is the agent itself and Dispose
			// can kill it; -C together with -c makes it read only the given config.
			Process agent = Process.Start("snmpd", new[] { "-f", "-Ln", "-C", "-c", Path.Combine(Root, "stubs", "printers", config) });
			// Up to 50 probes, each with a 0.2 s timeout and a 100 ms pause, give an agent about
			// 50 × 0.3 = 15 s to answer before the fixture throws.
			for (int i = 0; i < 50; i++)
			{
				using (Process get = Process.Start(new ProcessStartInfo("snmpget", "-v1 -c public -t 0.2 -r 0 udp:" + address + ":161 1.3.6.1.2.1.43.5.1.1.17.1") { RedirectStandardOutput = true, RedirectStandardError = true }))
				{
					get.WaitForExit();
					// Any successful GET counts as ready; the value is not checked.
					if (get.ExitCode == 0)
					{
						return agent;
					}
				}
				Thread.Sleep(100);
			}
			throw new InvalidOperationException("snmpd does not answer on " + address);
		}

		public void Dispose()
		{
			foreach (Process agent in agents)
			{
				agent.Kill();
				agent.Dispose();
			}
		}
	}

	public class ProgramTests : IClassFixture<Printers>
	{
		/// <summary>
		/// Runs the built program in a folder of its own, with TimeOut 1 and the given iplst.txt (none
		/// where it is null); stringReplace null keeps the shipped StringReplace.csv, "" removes it.
		/// Returns what it printed and 4oaresult.csv, or null where it wrote none.
		/// </summary>
		static (string output, string[] csv) Run(string iplst, string stringReplace = null)
		{
			// The program's build output is found by putting src in place of the test project's
			// path segment, so both projects must build to matching layouts.
			string build = AppContext.BaseDirectory.Replace(Printers.Tests, "src");
			string folder = Directory.CreateTempSubdirectory("PrtPagecount").FullName;
			foreach (string file in Directory.GetFiles(build))
			{
				File.Copy(file, Path.Combine(folder, Path.GetFileName(file)));
			}
			// This overwrites any appsettings.json copied from the build, so every run uses the
			// same community and timeout.
			File.WriteAllText(Path.Combine(folder, "appsettings.json"), "{ \"SnmpCommunityName\": \"public\", \"TimeOut\": 1 }");
			if (iplst == null)
			{
				// File.Delete does nothing when the file is absent, so this works whether or not
				// the build shipped an iplst.txt.
				File.Delete(Path.Combine(folder, "iplst.txt"));
			}
			else
			{
				File.WriteAllText(Path.Combine(folder, "iplst.txt"), iplst);
			}
			if (stringReplace == "")
			{
				File.Delete(Path.Combine(folder, "StringReplace.csv"));
			}
			else if (stringReplace != null)
			{
				File.WriteAllText(Path.Combine(folder, "StringReplace.csv"), stringReplace);
			}

			ProcessStartInfo start = new ProcessStartInfo("dotnet", "PrtPagecount.dll") { WorkingDirectory = folder, RedirectStandardOutput = true };
			using (Process program = Process.Start(start))
			{
				// Standard output is read to its end before WaitForExit, so a full pipe cannot
				// block the child while the test waits.
				string output = program.StandardOutput.ReadToEnd();
				program.WaitForExit();
				string result = Path.Combine(folder, "4oaresult.csv");
				string[] csv = File.Exists(result) ? File.ReadAllLines(result) : null;
				Directory.Delete(folder, true);
				return (output, csv);
			}
		}

		static string[] Fields(string row)
		{
			// A plain split on commas, so no field may contain a comma.
			string[] fields = row.Split(',');
			// The date is the time of the run.
			Assert.Matches(@"^\d{4}-\d\d-\d\d-\d\d:\d\d$", fields[0]);
			return fields[1..];
		}

		[Fact]
		public void ReadsEachPrinterAndSkipsWhatDoesNotAnswer()
		{
			// The list holds a blank line, a host name and an address with no agent; only the two
			// running agents produce rows, so the CSV has a header and 2 rows.
			var (output, csv) = Run("127.0.0.2\n127.0.0.3\n\nprinter.example\n127.0.0.9\n");

			Assert.Equal(3, csv.Length);
			Assert.Equal("Date,Serial Number,Model,Total Read,Color Read", csv[0]);
			Assert.Equal(new[] { "CNB1K2C3D4", "HP Color LaserJet MFP M479fdw", "15234", "6120" }, Fields(csv[1]));
			// The monochrome printer leaves Color Read empty.
			Assert.Equal(new[] { "PHB9M8N7Q6", "HP LaserJet Pro M404dn", "48710", "" }, Fields(csv[2]));
			Assert.Contains("invalid host or wrong IP address found: printer.example", output);
			Assert.Contains("Timeout: No Response from udp:127.0.0.9:161", output);
		}

		[Fact]
		public void StringReplaceMapsIdsAndValues()
		{
			// With StringReplace.csv removed, the first field falls back to the IP address and the
			// other three fields stay empty.
			var (_, csv) = Run("127.0.0.2\n", "");
			Assert.Equal(new[] { "127.0.0.2", "", "", "" }, Fields(csv[1]));

			string shipped = File.ReadAllText(Path.Combine(Printers.Root, "src", "StringReplace.csv"));
			(_, csv) = Run("127.0.0.2\n", shipped + "hp color laserjet mfp m479FDW,Color MFP\n");
			Assert.Equal(new[] { "CNB1K2C3D4", "Color MFP", "15234", "6120" }, Fields(csv[1]));
		}

		[Fact]
		public void AnEmptyOrMissingAddressListWritesNoResult()
		{
			var (_, csv) = Run("");
			// An empty address list leaves no 4oaresult.csv at all, not even one with only a
			// header.
			Assert.Null(csv);

			var (output, missing) = Run(null);
			Assert.Null(missing);
			Assert.Contains("iplst.txt", output);
			// A missing iplst.txt is reported, and the program still ends by printing done!.
			Assert.EndsWith("done!", output.TrimEnd());
		}
	}
}
