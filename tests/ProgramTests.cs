/*
 * Runs the console program and its download helper against a Python stub of the NationStates site,
 * which reads scores from a nations file each test rewrites. Child output is collected by
 * background reader threads into shared StringBuilders, and the tests poll those builders for
 * expected text. Tests that drive the program first call EnterTargets, then answer the later
 * prompts in the order the program shows them.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace Double_Action {
	// Each test starts the stand-in site from stubs/ on a free loopback port with a nations file of its own.
	// The console jobs run the built Program.dll in a pseudo-terminal, as a user does, and answer each
	// prompt only once it has appeared.
	public class ProgramTests : IDisposable {
		/// <summary>
		/// xUnit builds a new instance per test, so each test gets its own folder, deleted in
		/// Dispose.
		/// </summary>
		private readonly string Folder = Directory.CreateTempSubdirectory().FullName;
		private readonly StringBuilder SiteLog = new StringBuilder(), Screen = new StringBuilder();
		private readonly string Site;
		private readonly Process Stub;
		private Process App;
		/// <summary>
		/// Offset in Screen already matched, so a prompt printed again must appear after it.
		/// </summary>
		private int Seen;

		public ProgramTests() {
			// Written before the stub starts so the nations file already exists.
			Scores("10", "20");
			// Binding port 0 lets the system choose a free port, which is released for the stub to
			// take.
			var Listener = new TcpListener(IPAddress.Loopback, 0);
			Listener.Start();
			var Port = ((IPEndPoint)Listener.LocalEndpoint).Port;
			Listener.Stop();
			Site = "http://127.0.0.1:" + Port;
			Stub = Run(new ProcessStartInfo("python3", $"\"{AppContext.BaseDirectory}../../../../stubs/nationstates.py\" {Port} \"{Folder}/nations.txt\""), SiteLog);
			var From = 0;
			// Requests are sent only after the stub has printed "serving".
			Wait(SiteLog, "serving", ref From);
		}

		public void Dispose() {
			// App stays null when a test never starts the console program; Kill(true) also ends
			// the dotnet child of script.
			App?.Kill(true);
			Stub.Kill(true);
			Directory.Delete(Folder, true);
		}

		private void Scores(string Alpha, string Beta) {
			File.WriteAllText(Folder + "/nations.txt", $"Alphaland {Alpha}\nBeta_State {Beta}\nGammaland 30\n");
		}

		private static Process Run(ProcessStartInfo Info, StringBuilder Output) {
			Info.RedirectStandardInput = Info.RedirectStandardOutput = Info.RedirectStandardError = true;
			var Started = Process.Start(Info);
			// Stdout and stderr both feed one builder under its lock; the threads are background
			// so they never keep the test host alive.
			foreach(var Reader in new[] { Started.StandardOutput, Started.StandardError }) {
				new Thread(() => {
					var Buffer = new char[512];
					int Count;
					while((Count = Reader.Read(Buffer, 0, Buffer.Length)) > 0) { lock(Output) { Output.Append(Buffer, 0, Count); } }
				}) { IsBackground = true }.Start();
			}
			return Started;
		}

		/// <summary>
		/// Polls every 50 ms for up to 20 s, returns the text from From through the match and moves
		/// From past it; with "ab serving", From 0 and Text "serving", it returns "ab serving" and
		/// sets From to 10.
		/// </summary>
		private static string Wait(StringBuilder Output, string Text, ref int From) {
			for(var Clock = Stopwatch.StartNew(); Clock.Elapsed.TotalSeconds < 20; Thread.Sleep(50)) {
				lock(Output) {
					var All = Output.ToString();
					var Found = All.IndexOf(Text, From, StringComparison.Ordinal);
					if(Found >= 0) {
						var Part = All.Substring(From, Found + Text.Length - From);
						From = Found + Text.Length;
						return Part;
					}
				}
			}
			lock(Output) { throw new TimeoutException("\"" + Text + "\" did not appear after:\n" + Output.ToString(From, Output.Length - From)); }
		}

		private string Expect(string Text) => Wait(Screen, Text, ref Seen);

		private string Answer(string Prompt, string Text) {
			var Part = Expect(Prompt);
			Thread.Sleep(300);
			// In the terminal "\r" acts as the Enter key.
			App.StandardInput.Write(Text + "\r");
			App.StandardInput.Flush();
			return Part;
		}

		/// <summary>
		/// Lines end in "\r\n" because the terminal turns each newline in output into "\r\n".
		/// </summary>
		private string Entry(int Number, string Region, string Trigger) =>
			$"{Number}:\r\n{Site}/region={Region}\r\n{Site}/cgi-bin/api.cgi?nation={Trigger}&q=census;scale=65;mode=score\r\n";

		private void EnterTargets() {
			// script runs the program in a pseudo-terminal, flushes output at once and sends its
			// typescript to /dev/null.
			var Info = new ProcessStartInfo("script", $"-qfec \"dotnet '{AppContext.BaseDirectory}Program.dll'\" /dev/null");
			Info.Environment["TERM"] = "xterm";
			Info.Environment["NS_SITE"] = Site;
			App = Run(Info, Screen);
			Answer("main NS nation", "Testland");
			Answer("number of targets", "2");
			Answer("region's name", "Lazy Town");
			// Nowhere is not in the nations file, so it must be rejected.
			Answer("nation's name", "Nowhere");
			Answer("Invalid trigger nation. Try Again>", "Alphaland");
			Answer("region's name", "Deziat");
			Answer("nation's name", "Beta State");
		}

		[Fact]
		public void EnteredTargetsAreVerifiedAndListed() {
			EnterTargets();
			var Listing = Expect("(Y/N)?>");
			Assert.Contains(Entry(1, "Lazy_Town", "Alphaland"), Listing);
			Assert.Contains(Entry(2, "Deziat", "Beta_State"), Listing);
		}

		[Fact]
		public void AnEntryIsCorrectedAfterInvalidAnswers() {
			EnterTargets();
			Answer("(Y/N)?>", "y");
			Answer("Your entry is invalid. Enter 'Y' or 'N'>", "N");
			Answer("Choose one to correct (eg. 1)>", "x");
			Answer("Invalid entry number. Try again (eg. 1)>", "5");
			Answer("region's name", "Elsewhere");
			Answer("Invalid entry number. Try again (eg. 1)>", "2");
			Answer("region's name", "New Town");
			Answer("nation's name", "Nowhere");
			Answer("Invalid trigger nation. Try Again (eg. Exampleland)>", "Gammaland");
			// Answer returns the listing printed before the Y is sent.
			var Listing = Answer("(Y/N)?>", "Y");
			Assert.Contains(Entry(1, "Lazy_Town", "Alphaland"), Listing);
			Assert.Contains(Entry(2, "New_Town", "Gammaland"), Listing);
			Expect("Press enter to start the raid");
		}

		[Fact]
		public void TheRaidSignalsOnlyWhenAWaitedTriggerUpdates() {
			EnterTargets();
			Answer("(Y/N)?>", "Y");
			// Alphaland changes before the raid starts, so it must not count as an update.
			Scores("11", "20");
			Answer("Press enter to start the raid", "");
			Assert.DoesNotContain("Lazy_Town:", Expect(Site + "/region=Deziat:"));
			Expect("..");
			lock(Screen) { Assert.DoesNotContain("GO GO GO", Screen.ToString()); }
			// Beta_State changing from 20 to 21 is the update that should signal.
			Scores("11", "21");
			Expect("GO GO GO");
			Expect("Raid finished");
		}

		[Fact]
		public void DownloadStringWaitsAndNamesTheUsersNation() {
			var Clock = Stopwatch.StartNew();
			var Document = Program.DownloadString(Site + "/cgi-bin/api.cgi?nation=alphaland&q=census;scale=65;mode=score", "Testland");
			// DownloadString must take at least 700 ms.
			Assert.True(Clock.ElapsedMilliseconds >= 700);
			Assert.Contains("<SCORE>10</SCORE>", Document);
			var From = 0;
			Wait(SiteLog, "User-Agent: ", ref From);
			// Searched from after the header name, so the user's nation follows it.
			Wait(SiteLog, "in use by Testland,", ref From);
		}
	}
}
