/*
 * Runs a console helper that pairs target region pages with trigger nations and then waits for
 * each trigger's API response to change. Targets, Triggers and Start are parallel lists that share
 * one index per entry. Start keeps the response fetched when a trigger is verified, and that
 * response is the baseline for later polling. After the user confirms or corrects the entries,
 * each trigger is polled in entry order until its response differs from its baseline, and then an
 * alert is printed. Every request goes through DownloadString, which throttles it and labels it.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading;

namespace Double_Action {
	internal class Program {
		/// <summary>
		/// Every target and trigger URL starts with this base, taken from NS_SITE when it is set.
		/// </summary>
		private static readonly string Site = Environment.GetEnvironmentVariable("NS_SITE") ?? "https://www.nationstates.net";

		/// <summary>
		/// The 750 ms sleep before each fetch limits back-to-back polling to roughly one request
		/// per 0.75 s plus network time. WebClient exceptions are not caught here, so callers read
		/// any failure as an invalid trigger.
		/// </summary>
		public static string DownloadString(string address, string Usernation) {
			using(WebClient Downloader = new WebClient()) {
				Thread.Sleep(750);
				Downloader.Headers.Add("user-agent", "Double Action test in use by " + Usernation + ", written by ExampleAuthor (contactable at author@mail.example)");
				return Downloader.DownloadString(address);
			}
		}

		private static void Main(string[] args) {
			var usernation = "NO USERNATION ENTERED";
			string Doing;
			string Pingeddata;
			int count;
			bool Correcting = true;

			Console.WriteLine("Double Action V.1 authored by ExampleAuthor (helped by ExampleHelper), 06 / 06 / 2018.  Multiple trigger raid manager.\n");
			Console.WriteLine("You MUST NOT use more than one Double Action window or use it simultaneously with any other tools. Doing so breaks the NS terms of use. The program will get stuck if one of your triggers does not update when anticipated. As such, it is advised you be prepared to trigger manually.\n");
			Console.Write("For the benefit of the NS admins, please enter your main NS nation (eg. Exampleland)> ");
			usernation = Console.ReadLine();
			Console.Write("\n");
			Console.Write("Please enter the number of targets (eg. 15)> ");
			// A non-numeric entry throws here and nothing catches it, so the program ends; zero or
			// a negative number skips every later loop.
			count = Convert.ToInt32(Console.ReadLine());
			Console.Write("\n");
			List<string> Targets = new List<string>();
			List<string> Triggers = new List<string>();
			List<string> Start = new List<string>();
			for(int i = 0; i < count; i++) {
				Console.Write("Please enter the target region's name (eg. Deziat)> ");
				if(Console.KeyAvailable) { Console.ReadKey(false); }
				// Spaces become underscores, so "Some Region" gives "/region=Some_Region".
				Targets.Add(Site + "/region=" + Console.ReadLine().Replace(" ", "_"));
				Console.Write("Please enter the trigger nation's name (eg. Exampleland)> ");
				while(true) {
					if(Console.KeyAvailable) { Console.ReadKey(false); }
					Triggers.Add(Site + "/cgi-bin/api.cgi?nation=" + Console.ReadLine().Replace(" ", "_") + "&q=census;scale=65;mode=score");
					try {
						Console.Write("Verifying trigger nation...\n");
						// Start gets an entry only when this fetch succeeds, which keeps Start[i]
						// lined up with Triggers[i].
						Start.Add(DownloadString(Triggers[i], usernation));
						break;
					} catch {
						Console.Write("Invalid trigger nation. Try Again> ");
						// Removing the failed URL brings Triggers back to length i, so the retry's
						// Add lands at index i again.
						Triggers.RemoveAt(i);
					}
				}
				Console.Write("\n");
			}
			do {
				for(int i = 0; i < count; i++) {
					Console.Write("\n" + (i + 1) + ":\n");
					Console.Write(Targets[i] + "\n");
					Console.Write(Triggers[i] + "\n");
				}
				Console.Write("\nAre all of these correct (Y/N)?> ");
				while(true) {
					// The answer is case-sensitive, so "y" or "n" is rejected.
					Doing = Console.ReadLine();
					if(Doing == "N") {
						Console.Write("\nChoose one to correct (eg. 1)> ");
						while(true) {
							Doing = Console.ReadLine();
							try {
								Console.Write("Please enter the target region's name (eg. Deziat)> ");
								if(Console.KeyAvailable) { Console.ReadKey(false); }
								// A non-numeric entry throws here, before any name is read; an
								// out-of-range one only after a name is read, when the list's setter
								// checks the index. Both fall to the retry prompt below.
								Targets[Convert.ToInt32(Doing) - 1] = Site + "/region=" + Console.ReadLine().Replace(" ", "_");
								Console.Write("Please enter the trigger nation's name (eg. Exampleland)> ");
								while(true) {
									if(Console.KeyAvailable) { Console.ReadKey(false); }
									Triggers[Convert.ToInt32(Doing) - 1] = Site + "/cgi-bin/api.cgi?nation=" + Console.ReadLine().Replace(" ", "_") + "&q=census;scale=65;mode=score";
									try {
										Console.Write("Verifying trigger nation...\n");
										// Only a successful fetch replaces the baseline; a failed
										// one keeps the old Start value until a retry succeeds.
										Start[Convert.ToInt32(Doing) - 1] = DownloadString(Triggers[Convert.ToInt32(Doing) - 1], usernation);
										break;
									} catch {
										Console.Write("Invalid trigger nation. Try Again (eg. Exampleland)> ");
									}
								}
							} catch {
								Console.Write("Invalid entry number. Try again (eg. 1)> ");
								continue;
							}
							break;
						}
						// Correcting stays true after a correction, so the list is shown again for
						// another confirmation.
						break;
					} else if(Doing == "Y") {
						Correcting = false; break;
					} else {
						Console.Write("Your entry is invalid. Enter 'Y' or 'N'> ");
					}
				}
			} while(Correcting);
			Console.Write("\nPress enter to start the raid and BEGIN MAKING REGULAR API REQUESTS\n");
			Console.ReadKey();
			// Triggers are handled one at a time, and later ones are not fetched while an earlier
			// one is still being polled. A trigger whose response already differs from its
			// baseline is passed over without an alert.
			for(int i = 0; i < count; i++) {
				Pingeddata = DownloadString(Triggers[i], usernation);
				if(Pingeddata == Start[i]) {
					Console.Write("\n" + Targets[i] + ":\n");
					do {
						Pingeddata = DownloadString(Triggers[i], usernation);
						Console.Write(".");
					} while(String.Compare(Pingeddata, Start[i]) == 0);
					Console.ForegroundColor = ConsoleColor.Red;
					Console.Write("\n\nGO GO GO\n");
					Console.ForegroundColor = ConsoleColor.White;
				}
			}
			Console.Write("\nRaid finished. Press enter to close.");
			Console.ReadKey();
		}
	}
}
