// Device stand-in: the start command. Starts midafen.Droid.MainActivity on the headless phone
// (Midafen.Device.Phone), opened from a deep link when "--link k=v;k=v" gives its parameters, prints the
// screen after each change and reads touch commands from standard input, one per line (see Help below).
// Not rebuilt from anything; nothing of it ships with the app.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Midafen.Device
{
	public static class Program
	{
		const string Help = @"commands (one per line):
  tap <name|text>                 tap a button, label with a tap, list item, toolbar item, tab, link or dialog button
  item <text>                     tap a list item
  action <item text> <action>     long-press a list item and choose a context action (quote texts with spaces)
  type <name|placeholder> <text>  type into an entry/editor (then the keyboard's done key)
  pull [name]                     pull to refresh
  back                            the hardware back key
  ok | cancel                     answer the open dialog (accept / cancel); answer <button> picks a button
  link <text|href>                tap a link in the visible web view
  swipe [left|right]              swipe a carousel (left = next page)
  sleep | resume                  home key / back to the app
  push-fcm k=v;k=v                a Firebase data message
  push-gcm k=v;k=v                a GCM message
  token <t>                       a new Firebase token
  notify [index]                  tap a shown notification (the newest by default)
  notifications                   list posted notifications
  wait <text>                     wait (up to 30 s) until the screen shows the text
  screen                          settle and print the screen
  help | quit";

		public static int Main(string[] args)
		{
			Console.OutputEncoding = Encoding.UTF8;
			for (int i = 0; i < args.Length; i++)
			{
				if (args[i] == "--link" && i + 1 < args.Length) BranchXamarinSDK.Branch.OpenedWithLink = Pairs(args[++i]).ToDictionary(p => p.Key, p => (object)p.Value);
				else Console.Error.WriteLine("ignored argument (expected --link k=v;k=v): " + args[i]);
			}
			try
			{
				Phone.Start();
				Print(Phone.Screen());
			}
			catch (Exception e)
			{
				Console.WriteLine("error: the app did not start: " + e);
				Environment.Exit(1);
			}

			string line;
			while ((line = Console.ReadLine()) != null)
			{
				line = line.Trim();
				if (line.Length == 0 || line.StartsWith("#")) continue;
				Console.WriteLine("> " + line);
				if (line == "quit" || line == "exit") break;
				try
				{
					var screen = Run(line);
					if (screen != null) Print(screen);
				}
				catch (Exception e)
				{
					Console.WriteLine("error: " + (e is InvalidOperationException ? e.Message : e.ToString()));
				}
				Console.Out.Flush();
			}
			try { Phone.Stop(); } catch { }
			Console.Out.Flush();
			Environment.Exit(0);
			return 0;
		}

		static void Print(string screen)
		{
			Console.WriteLine("----- screen -----");
			Console.WriteLine(screen);
			var errors = Phone.Errors;
			if (errors.Count > s_errorsShown)
			{
				foreach (var e in errors.Skip(s_errorsShown)) Console.WriteLine("[app error] " + e.GetType().Name + ": " + e.Message);
				s_errorsShown = errors.Count;
			}
			Console.WriteLine("------------------");
			Console.Out.Flush();
		}

		static int s_errorsShown;

		static string Run(string line)
		{
			var (cmd, rest) = Split(line);
			switch (cmd)
			{
				case "tap": return Phone.Tap(Unquote(rest));
				case "item": return Phone.TapItem(Unquote(rest));
				case "action":
					{
						var tokens = Tokens(rest);
						if (tokens.Count < 2) throw new InvalidOperationException("usage: action <item text> <action text>");
						bool quoted = rest.Contains('"');
						string item = quoted ? tokens[0] : string.Join(" ", tokens.Take(tokens.Count - 1));
						string act = quoted ? string.Join(" ", tokens.Skip(1)) : tokens[tokens.Count - 1];
						return Phone.ContextAction(item, act);
					}
				case "type":
					{
						string name, text;
						if (rest.StartsWith("\""))
						{
							int end = rest.IndexOf('"', 1);
							if (end < 0) throw new InvalidOperationException("unclosed quote");
							name = rest.Substring(1, end - 1);
							text = rest.Substring(end + 1).TrimStart();
						}
						else
						{
							var (n, t) = Split(rest);
							name = n; text = t;
						}
						return Phone.Type(name, Unquote(text));
					}
				case "pull": return Phone.Pull(rest.Length == 0 ? null : Unquote(rest));
				case "back": return Phone.Back();
				case "ok": return Phone.Answer(true);
				case "cancel": return Phone.Answer(false);
				case "answer": return Phone.Answer(Unquote(rest));
				case "link": return Phone.TapLink(Unquote(rest));
				case "swipe": return Phone.Swipe(rest.Length == 0 ? "left" : rest);
				case "sleep": return Phone.Sleep();
				case "resume": return Phone.Resume();
				case "push-fcm": return Phone.DeliverFirebase(Pairs(rest));
				case "push-gcm": return Phone.DeliverGcm(Pairs(rest));
				case "token": return Phone.RefreshToken(Unquote(rest));
				case "notify": return Phone.TapNotification(rest.Length == 0 ? -1 : int.Parse(rest));
				case "notifications":
					foreach (var n in Phone.Notifications) Console.WriteLine(n);
					return null;
				case "wait":
					if (!Phone.WaitFor(Unquote(rest), TimeSpan.FromSeconds(30))) Console.WriteLine("(not shown within 30 s: " + rest + ")");
					return Phone.Screen();
				case "screen": Phone.Settle(); return Phone.Screen();
				case "help": Console.WriteLine(Help); return null;
				default: throw new InvalidOperationException("unknown command: " + cmd + " (try help)");
			}
		}

		static (string, string) Split(string s)
		{
			int sp = s.IndexOf(' ');
			return sp < 0 ? (s, "") : (s.Substring(0, sp), s.Substring(sp + 1).Trim());
		}

		static string Unquote(string s) => s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"' ? s.Substring(1, s.Length - 2) : s;

		static List<string> Tokens(string s)
		{
			var list = new List<string>();
			var sb = new StringBuilder();
			bool q = false, any = false;
			foreach (var ch in s)
			{
				if (ch == '"') { q = !q; any = true; continue; }
				if (ch == ' ' && !q) { if (sb.Length > 0 || any) list.Add(sb.ToString()); sb.Clear(); any = false; continue; }
				sb.Append(ch);
			}
			if (sb.Length > 0 || any) list.Add(sb.ToString());
			return list;
		}

		/// <summary>"k=v;k=v" as a dictionary (values keep any further '=').</summary>
		static Dictionary<string, string> Pairs(string s)
		{
			var d = new Dictionary<string, string>();
			foreach (var part in s.Split(';'))
			{
				var p = part.Trim();
				if (p.Length == 0) continue;
				int eq = p.IndexOf('=');
				if (eq <= 0) d[p] = "";
				else d[p.Substring(0, eq).Trim()] = p.Substring(eq + 1);
			}
			return d;
		}
	}
}
