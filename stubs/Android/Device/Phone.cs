// Device stand-in: the headless phone that tests and the start command (stubs/Device) share.
// Not rebuilt from anything: it plays the user and the OS around the app's Android head.
//
// Midafen.Device.Phone (static; one app at a time per process; Stop() between tests):
//   Start()                                launch midafen.Droid.MainActivity (OnCreate(null), OnStart, OnResume on the main thread), settle
//   Stop(graceful = true)                  pause/stop/destroy the activity, end the main loop; clear Application.Current, dialogs, service singletons
//   Settle(timeout?, quiet?)               wait until the main loop, worker threads and HTTP are quiet for Quiet (600 ms; 1.5 s after Start/Resume)
//   Screen()                               the visible page as text lines
//   Tap(nameOrText)                        button, tap gesture, list item, toolbar item, tab, switch, link, dialog button
//   TapItem(text)  ContextAction(item, action)  Type(nameOrPlaceholder, text) (also a web input by name)  Pull(name?)  Back()  Swipe(left|right)
//   Dialogs                                the pending dialogs;  Answer(bool) / Answer(buttonText)
//   TapLink(textOrHref)                    a link (or a form's submit button) in a visible web view, clicked as a finger would (the page's handlers first)
//   Sleep() / Resume()                     home button / back to the app (OnPause+OnStop / OnRestart+OnStart+OnResume)
//   DeliverFirebase(data) RefreshToken(t) DeliverGcm(data)  push as FCM / GCM would deliver it (on a worker thread)
//   TapNotification(index?)                the user taps a posted notification (its PendingIntent is sent)
//   WaitFor(text, timeout?)                wait until the screen contains the text
//   Notifications / WebScripts / WebNavigations / Errors
//   OnMain(action) / OnMain(func)          run code on the main thread
// Every touch method settles and returns the new screen text.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using XApplication = Xamarin.Forms.Application;

namespace Midafen.Device
{
	public static class Phone
	{
		// ---------- configuration ----------
		public static int ScreenWidthPixels { get; set; } = 1080;
		public static int ScreenHeightPixels { get; set; } = 1920;
		public static float ScreenDensity { get; set; } = 3f;
		public static string ActivityTypeName { get; set; } = "midafen.Droid.MainActivity";
		public static TimeSpan Quiet { get; set; } = TimeSpan.FromMilliseconds(600);
		/// <summary>The quiet period after Start and Resume (start-up code polls with longer delays).</summary>
		public static TimeSpan StartQuiet { get; set; } = TimeSpan.FromMilliseconds(1500);
		public static TimeSpan SettleTimeout { get; set; } = TimeSpan.FromSeconds(20);

		static readonly object Gate = new object();
		static Activity s_activity;
		static volatile bool s_resumed;
		static bool s_stopped; // activity stopped (not visible)

		public static Activity CurrentActivity => s_activity;
		/// <summary>The app's activity is resumed (ActivityManager reports Foreground).</summary>
		public static bool IsForeground => s_resumed;
		public static bool IsRunning => s_activity != null && MainLoop.CurrentOrNull != null && !MainLoop.CurrentOrNull.IsStopped;

		public static IReadOnlyList<PostedNotification> Notifications => NotificationManager.Posted;
		public static IReadOnlyList<WebScript> WebScripts => WebViews.Scripts;
		public static IReadOnlyList<string> WebNavigations { get { lock (WebViews.Navigations) return WebViews.Navigations.ToList(); } }
		public static IReadOnlyList<PendingDialog> Dialogs => FormsPlatform.Dialogs;
		/// <summary>Exceptions that reached the main loop (a phone would have crashed the app).</summary>
		public static IReadOnlyList<Exception> Errors { get { var l = MainLoop.CurrentOrNull; if (l == null) return Array.Empty<Exception>(); lock (l.Errors) return l.Errors.ToList(); } }

		internal static void RecordOpenedUri(string uri)
		{
			Android.Util.Log.Info("ActivityManager", "START u0 {act=android.intent.action.VIEW dat=" + uri + "}");
		}

		static MainLoop Loop => MainLoop.CurrentOrNull ?? throw new InvalidOperationException("The phone is not started (Phone.Start).");

		public static void OnMain(Action action) => Loop.Invoke(action);
		/// <summary>Work the OS does on a worker thread (push services); Settle waits for it.</summary>
		public static System.Threading.Tasks.Task RunInBackground(Action work) => MainLoop.RunInBackground(work);
		public static T OnMain<T>(Func<T> func) => Loop.Invoke(func);

		// ---------- start / stop ----------
		/// <summary>Launches the app's MainActivity and settles.</summary>
		public static void Start()
		{
			Stop();
			NotificationManager.Reset();
			PendingIntent.Reset();
			WebViews.Reset();
			var loop = MainLoop.StartNew();
			var type = FindType(ActivityTypeName) ?? throw new InvalidOperationException("Activity type not found: " + ActivityTypeName);
			FormsPlatform.AddAssembly(type.Assembly);
			loop.Invoke(() => Launch(type, new Intent("android.intent.action.MAIN")), 120000);
			Settle(null, StartQuiet);
		}

		static void Launch(Type type, Intent intent)
		{
			var act = (Activity)Activator.CreateInstance(type);
			act.Intent = intent;
			s_activity = act;
			s_stopped = false;
			act.PerformCreate(null);
			act.PerformStart();
			s_resumed = true;
			act.PerformResume();
		}

		/// <summary>Ends the app and the main loop; Forms state is cleared. Graceful (default): the activity is
		/// paused, stopped (the app sleeps) and destroyed first, so the app can release what it holds (its local
		/// web server's port, database); otherwise it ends as a killed process, with no lifecycle calls.</summary>
		public static void Stop(bool graceful = true)
		{
			var loop = MainLoop.CurrentOrNull;
			if (loop != null && !loop.IsStopped)
			{
				var a = s_activity;
				if (graceful && a != null && !a.IsDestroyed)
				{
					try
					{
						loop.Invoke(() =>
						{
							if (s_resumed) { s_resumed = false; a.PerformPause(); }
							if (!s_stopped) { s_stopped = true; a.PerformStop(); }
							if (!a.IsDestroyed) a.PerformDestroy();
						}, 10000);
						loop.WaitIdle(TimeSpan.FromMilliseconds(300), TimeSpan.FromSeconds(5));
					}
					catch (Exception e) { Android.Util.Log.Warn("Phone", "stop: " + e.Message); }
				}
				try { loop.Invoke(FormsPlatform.Detach, 10000); } catch (Exception e) { Android.Util.Log.Warn("Phone", "detach: " + e.Message); }
				loop.Stop();
			}
			s_activity = null;
			s_resumed = false;
			s_stopped = false;
			FormsPlatform.AppVisible = false;
			XApplication.Current = null;
			ClearDependencySingletons();
			ClearMessagingCenter();
		}

		static void ClearDependencySingletons()
		{
			var f = typeof(DependencyService).GetField("DependencyImplementations", BindingFlags.Static | BindingFlags.NonPublic);
			if (!(f?.GetValue(null) is System.Collections.IDictionary map)) return;
			lock (map)
			{
				foreach (var data in map.Values.Cast<object>().Where(v => v != null))
				{
					var p = data.GetType().GetProperty("GlobalInstance");
					var inst = p?.GetValue(data);
					if (inst is ISystemResourcesProvider || inst is IDeserializer) continue;
					p?.SetValue(data, null);
				}
			}
		}

		static void ClearMessagingCenter()
		{
			var m = typeof(MessagingCenter).GetMethod("ClearSubscribers", BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public);
			if (m != null) { m.Invoke(null, null); return; }
			var inst = typeof(MessagingCenter).GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)?.GetValue(null);
			var field = inst?.GetType().GetField("_subscriptions", BindingFlags.Instance | BindingFlags.NonPublic);
			(field?.GetValue(inst) as System.Collections.IDictionary)?.Clear();
		}

		/// <summary>A type by full name from the app's assemblies (midafenDroid and what it references are loaded on demand).</summary>
		public static Type FindType(string fullName)
		{
			foreach (var name in new[] { "midafenDroid", "midafen" })
			{
				try { FormsPlatform.AddAssembly(Assembly.Load(name)); } catch { }
			}
			foreach (var a in FormsPlatform.AppAssemblies())
			{
				Type t = null;
				try { t = a.GetType(fullName, false); } catch { }
				if (t != null) return t;
			}
			return null;
		}

		/// <summary>Concrete types of the app's assemblies deriving from the base type (for push services).</summary>
		public static IReadOnlyList<Type> AppTypes(Type baseType)
		{
			var list = new List<Type>();
			foreach (var a in FormsPlatform.AppAssemblies())
			{
				Type[] types;
				try { types = a.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); } catch { continue; }
				list.AddRange(types.Where(t => !t.IsAbstract && !t.IsGenericTypeDefinition && baseType.IsAssignableFrom(t) && t != baseType && t.Assembly != baseType.Assembly));
			}
			return list.Distinct().ToList();
		}

		// ---------- waiting and looking ----------
		/// <summary>Waits until the main loop and HTTP have been quiet for Quiet. False on timeout.</summary>
		public static bool Settle(TimeSpan? timeout = null, TimeSpan? quiet = null)
		{
			var loop = MainLoop.CurrentOrNull;
			if (loop == null || loop.IsStopped) return true;
			return loop.WaitIdle(quiet ?? Quiet, timeout ?? SettleTimeout);
		}

		public static string Screen() => Loop.Invoke(() => ViewTree.Render(ViewTree.Build()));

		public static bool WaitFor(string text, TimeSpan? timeout = null)
		{
			var until = DateTime.UtcNow + (timeout ?? TimeSpan.FromSeconds(30));
			while (true)
			{
				if (Screen().Contains(text)) return true;
				if (DateTime.UtcNow > until) return false;
				Thread.Sleep(100);
			}
		}

		static string Act(Action onMain)
		{
			Loop.Invoke(onMain);
			Settle();
			return Screen();
		}

		// ---------- touch ----------
		static bool Eq(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.Ordinal);
		static bool EqI(string a, string b) => string.Equals(a?.Trim(), b?.Trim(), StringComparison.OrdinalIgnoreCase);
		static bool Has(string a, string b) => a != null && b != null && a.IndexOf(b.Trim(), StringComparison.OrdinalIgnoreCase) >= 0;

		static ScreenNode Find(List<ScreenNode> nodes, string target, Func<ScreenNode, bool> filter = null)
		{
			var c = nodes.Where(n => n.Kind != "dialog" && (filter == null || filter(n))).ToList();
			IEnumerable<ScreenNode> Pick(Func<ScreenNode, bool> f)
			{
				var hits = c.Where(f).ToList();
				return hits.Where(n => n.Tappable).Concat(hits.Where(n => !n.Tappable));
			}
			string Label(ScreenNode n) => n.Kind == "link" ? WebViews.LinkText(n.Web != null ? WebViews.State(n.Web)?.Links().ElementAtOrDefault(n.LinkIndex) : null) : n.Text?.Trim('"');
			return Pick(n => Eq(n.Name, target)).FirstOrDefault()
				?? Pick(n => Eq(Label(n), target) || (n.Kind == "link" && Eq(n.Href, target))).FirstOrDefault()
				?? Pick(n => EqI(Label(n), target)).FirstOrDefault()
				?? Pick(n => n.Kind == "item" && n.Text != null && n.Text.Split(new[] { " | " }, StringSplitOptions.None).Any(p => EqI(p, target))).FirstOrDefault()
				?? Pick(n => Has(Label(n), target) || (n.Kind == "link" && Has(n.Href, target))).FirstOrDefault();
		}

		static Exception NotFound(string what, List<ScreenNode> nodes) =>
			new InvalidOperationException($"Nothing on the screen matches {what}.\n{ViewTree.Render(nodes)}");

		static void CheckDialog(List<ScreenNode> nodes, string target)
		{
			var d = FormsPlatform.Dialogs.LastOrDefault();
			if (d == null) return;
			throw new InvalidOperationException($"A dialog is open ({d}); answer it first.");
		}

		/// <summary>Taps the element with that AutomationId / x:Name, else that text.</summary>
		public static string Tap(string nameOrText) => Act(() =>
		{
			var nodes = ViewTree.Build();
			var button = nodes.LastOrDefault(n => n.Kind == "dialog button" && EqI(n.Text, nameOrText));
			if (button != null) { AnswerWith((PendingDialog)button.Element, button.Text); return; }
			CheckDialog(nodes, nameOrText);
			var node = Find(nodes, nameOrText) ?? throw NotFound("'" + nameOrText + "'", nodes);
			TapNode(node);
		});

		/// <summary>Taps a list item whose text (or one of its parts) matches.</summary>
		public static string TapItem(string text) => Act(() =>
		{
			var nodes = ViewTree.Build();
			CheckDialog(nodes, text);
			var node = Find(nodes, text, n => n.Kind == "item" || n.Kind == "cell") ?? throw NotFound("list item '" + text + "'", nodes);
			TapNode(node);
		});

		/// <summary>Long-press on a list item, then the context action with that text.</summary>
		public static string ContextAction(string itemText, string actionText) => Act(() =>
		{
			var nodes = ViewTree.Build();
			CheckDialog(nodes, itemText);
			var node = Find(nodes, itemText, n => n.Kind == "item" || n.Kind == "cell") ?? throw NotFound("list item '" + itemText + "'", nodes);
			var cell = node.Cell;
			if (cell == null || !cell.HasContextActions) throw new InvalidOperationException("The item has no context actions: " + node);
			// Android's list adapter only starts the action mode on a long press: the row is not selected.
			var item = cell.ContextActions.FirstOrDefault(m => EqI(m.Text, actionText))
				?? throw new InvalidOperationException($"No context action '{actionText}' (has: {string.Join(", ", cell.ContextActions.Select(m => m.Text))})");
			if (!item.IsEnabled) throw new InvalidOperationException("The context action is disabled: " + actionText);
			((IMenuItemController)item).Activate();
		});

		/// <summary>Types into an entry/editor/search bar found by name, placeholder, or current text (then the keyboard's
		/// done key), or into a web view's input field found by name.</summary>
		public static string Type(string nameOrPlaceholder, string text) => Act(() =>
		{
			var nodes = ViewTree.Build();
			CheckDialog(nodes, nameOrPlaceholder);
			if (nodes.FirstOrDefault(n => n.Element is AngleSharp.Html.Dom.IHtmlInputElement && Eq(n.Name, nameOrPlaceholder))?.Element is AngleSharp.Html.Dom.IHtmlInputElement field)
			{
				field.Value = text;
				return;
			}
			bool IsInput(ScreenNode n) => n.Element is InputView || n.Element is SearchBar;
			var node = nodes.FirstOrDefault(n => IsInput(n) && Eq(n.Name, nameOrPlaceholder))
				?? nodes.FirstOrDefault(n => IsInput(n) && (EqI(Placeholder(n.Element), nameOrPlaceholder) || EqI(CurrentText(n.Element), nameOrPlaceholder)))
				?? nodes.FirstOrDefault(n => IsInput(n) && Has(Placeholder(n.Element), nameOrPlaceholder))
				?? throw NotFound("input '" + nameOrPlaceholder + "'", nodes);
			var ve = (VisualElement)node.Element;
			if (!ve.IsEnabled) throw new InvalidOperationException("The input is disabled: " + node);
			ViewTree.SetFocused(ve, true);
			switch (ve)
			{
				case Entry e: e.Text = text; ((IEntryController)e).SendCompleted(); break;
				case Editor ed: ed.Text = text; ((IEditorController)ed).SendCompleted(); break;
				case SearchBar sb: sb.Text = text; sb.OnSearchButtonPressed(); break;
				case InputView iv: iv.SetValue(InputView.TextProperty, text); break;
			}
			ViewTree.SetFocused(ve, false);
		});

		static string Placeholder(object e) => e is InputView iv ? iv.Placeholder : (e as SearchBar)?.Placeholder;
		static string CurrentText(object e) => e is InputView iv ? iv.Text : (e as SearchBar)?.Text;

		/// <summary>Pull to refresh on the named (or the first) refreshable view.</summary>
		public static string Pull(string name = null) => Act(() =>
		{
			var nodes = ViewTree.Build();
			CheckDialog(nodes, name);
			bool Refreshable(ScreenNode n) => n.Element is RefreshView || (n.Element is ListView lv && lv.IsPullToRefreshEnabled)
				|| (n.Element is VisualElement ve && ve.GetType().GetProperty("IsRefreshing") != null && ve.GetType().Assembly != typeof(View).Assembly);
			var cands = nodes.Where(Refreshable).ToList();
			if (cands.Count == 0)
			{
				// An app-defined pull-to-refresh container may not be listed as a line: search the tree.
				var extra = new List<VisualElement>();
				void Walk(Element e) { if (e is VisualElement v && v.IsVisible && v.GetType().GetProperty("IsRefreshing") != null && v.GetType().Assembly != typeof(View).Assembly) extra.Add(v); foreach (var c in ViewTree.Children(e)) Walk(c); }
				if (FormsPlatform.RootPage != null) foreach (var p in FormsPlatform.ComputeVisible()) Walk(p);
				cands = extra.Select(v => new ScreenNode { Element = v, Name = ViewTree.NameOf(v) }).ToList();
			}
			var node = (name == null ? cands.FirstOrDefault() : cands.FirstOrDefault(n => Eq(n.Name, name))) ?? throw NotFound("a pull-to-refresh view" + (name == null ? "" : " '" + name + "'"), nodes);
			switch (node.Element)
			{
				case RefreshView rv: if (rv.IsEnabled) rv.IsRefreshing = true; break;
				case ListView lv: if (lv.IsEnabled && lv.RefreshAllowed) { lv.IsRefreshing = true; ((IListViewController)lv).SendRefreshing(); } break;
				default:
					{
						var ve = (VisualElement)node.Element;
						var t = ve.GetType();
						var cmd = (t.GetProperty("RefreshCommand") ?? t.GetProperty("Command"))?.GetValue(ve) as System.Windows.Input.ICommand;
						var param = (t.GetProperty("RefreshCommandParameter") ?? t.GetProperty("CommandParameter"))?.GetValue(ve);
						t.GetProperty("IsRefreshing").SetValue(ve, true);
						if (cmd != null && cmd.CanExecute(param)) cmd.Execute(param);
						break;
					}
			}
		});

		/// <summary>The hardware back key (an open dialog is cancelled first).</summary>
		public static string Back() => Act(() =>
		{
			var d = FormsPlatform.Dialogs.LastOrDefault();
			if (d != null) { FormsPlatform.AnswerDialog(false); return; }
			if (s_activity == null || !s_resumed) return;
			s_activity.OnBackPressed();
		});

		/// <summary>Answers the newest dialog: accept (OK / first choice) or cancel.</summary>
		public static string Answer(bool accept) => Act(() =>
		{
			if (!FormsPlatform.AnswerDialog(accept)) throw new InvalidOperationException("No dialog is open.");
		});

		/// <summary>Answers the newest dialog by its button text.</summary>
		public static string Answer(string buttonText) => Act(() =>
		{
			var d = FormsPlatform.Dialogs.LastOrDefault() ?? throw new InvalidOperationException("No dialog is open.");
			AnswerWith(d, buttonText);
		});

		static void AnswerWith(PendingDialog d, string text)
		{
			if (d.Kind == "actionsheet")
			{
				if (EqI(text, d.Cancel)) FormsPlatform.AnswerDialog(false, d.Cancel);
				else FormsPlatform.AnswerDialog(true, d.Destruction != null && EqI(text, d.Destruction) ? d.Destruction : d.Buttons.FirstOrDefault(b => EqI(b, text)) ?? text);
			}
			else if (d.Accept != null && EqI(text, d.Accept)) FormsPlatform.AnswerDialog(true);
			else if (EqI(text, d.Cancel)) FormsPlatform.AnswerDialog(false);
			else if (d.Kind == "prompt") FormsPlatform.AnswerDialog(true, text);
			else throw new InvalidOperationException($"The dialog has no button '{text}': {d}");
		}

		/// <summary>Clicks a link (by its text or href) in a visible web view.</summary>
		public static string TapLink(string textOrHref) => Act(() =>
		{
			var nodes = ViewTree.Build();
			CheckDialog(nodes, textOrHref);
			var node = Find(nodes, textOrHref, n => n.Kind == "link") ?? throw NotFound("link '" + textOrHref + "'", nodes);
			TapNode(node);
		});

		static void TapNode(ScreenNode node)
		{
			switch (node.Kind)
			{
				case "link":
					{
						var st = WebViews.State(node.Web);
						var a = st?.Links().ElementAtOrDefault(node.LinkIndex) ?? throw new InvalidOperationException("The link is gone: " + node);
						st.Click(a);
						return;
					}
				case "item":
				case "cell":
					{
						var cell = node.Cell;
						if (!cell.IsEnabled) throw new InvalidOperationException("The item is disabled: " + node);
						if (node.List != null)
						{
							if (!node.List.IsEnabled) throw new InvalidOperationException("The list is disabled");
							if (node.List.IsGroupingEnabled) node.List.NotifyRowTapped(node.Group, node.Index, cell);
							else node.List.NotifyRowTapped(node.Index, cell);
						}
						else
						{
							var m = typeof(Cell).GetMethod("OnTapped", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
							m?.Invoke(cell, null);
						}
						return;
					}
				case "toolbar":
				case "menu":
					{
						var ti = (ToolbarItem)node.Element;
						if (!ti.IsEnabled) throw new InvalidOperationException("The toolbar item is disabled: " + node);
						((IMenuItemController)ti).Activate();
						return;
					}
				case "nav back":
					((NavigationPage)node.Element).PopAsync();
					return;
				case "tab":
				case "tab*":
					{
						var page = (Page)node.Element;
						if (page.Parent is TabbedPage tp) tp.CurrentPage = page;
						return;
					}
			}
			// a view: itself or the nearest ancestor that reacts to a touch
			for (Element e = node.Element as Element; e != null; e = e.Parent)
			{
				if (e is Page) break;
				if (e is VisualElement ve && !ve.IsEnabled) throw new InvalidOperationException("Disabled: " + node);
				switch (e)
				{
					case Button b:
						((IButtonController)b).SendPressed();
						((IButtonController)b).SendReleased();
						((IButtonController)b).SendClicked();
						return;
					case ImageButton ib:
						((IButtonController)ib).SendPressed();
						((IButtonController)ib).SendReleased();
						((IButtonController)ib).SendClicked();
						return;
					case Switch sw: sw.IsToggled = !sw.IsToggled; return;
					case CheckBox cb: cb.IsChecked = !cb.IsChecked; return;
					case InputView iv: ViewTree.SetFocused(iv, true); return;
				}
				if (e is View v)
				{
					var taps = v.GestureRecognizers.OfType<TapGestureRecognizer>().ToList();
					if (taps.Count > 0)
					{
						foreach (var t in taps) t.SendTapped(v);
						return;
					}
				}
				if (e is Cell cell && cell.Parent is ListView lv)
				{
					var items = lv.TemplatedItems;
					int index = items.GetGlobalIndexOfItem(cell.BindingContext);
					lv.NotifyRowTapped(index, cell);
					return;
				}
			}
			throw new InvalidOperationException("Nothing reacts to a touch at: " + node);
		}

		/// <summary>A swipe: "left" shows the next page of a carousel (page or view), "right" the previous one.</summary>
		public static string Swipe(string direction) => Act(() =>
		{
			CheckDialog(null, direction);
			int step = direction.StartsWith("l", StringComparison.OrdinalIgnoreCase) ? 1 : direction.StartsWith("r", StringComparison.OrdinalIgnoreCase) ? -1 : 0;
			if (step == 0) throw new ArgumentException("Swipe left or right: " + direction);
			var carousel = FormsPlatform.ComputeVisible().OfType<CarouselPage>().LastOrDefault();
			if (carousel != null)
			{
				int i = carousel.Children.IndexOf(carousel.CurrentPage) + step;
				if (i >= 0 && i < carousel.Children.Count) carousel.CurrentPage = carousel.Children[i];
				return;
			}
			var view = ViewTree.Build().Select(n => n.Element).OfType<CarouselView>().FirstOrDefault();
			if (view != null)
			{
				int count = view.ItemsSource?.Cast<object>().Count() ?? 0;
				int i = view.Position + step;
				if (i >= 0 && i < count) view.Position = i;
				return;
			}
			throw new InvalidOperationException("Nothing on the screen scrolls sideways.");
		});

		// ---------- lifecycle ----------
		/// <summary>The home key: the activity pauses and stops (the app sleeps).</summary>
		public static string Sleep() => Act(() =>
		{
			var a = s_activity;
			if (a == null || !s_resumed) return;
			s_resumed = false;
			a.PerformPause();
			s_stopped = true;
			a.PerformStop();
		});

		/// <summary>Back to the app: a stopped activity restarts; a finished one is launched again.</summary>
		public static string Resume()
		{
			Loop.Invoke(() => BringToFront(null));
			Settle(null, StartQuiet);
			return Screen();
		}

		static void BringToFront(Intent newIntent)
		{
			var a = s_activity;
			if (a == null || a.IsFinishing || a.IsDestroyed)
			{
				var type = a?.GetType() ?? FindType(ActivityTypeName);
				Launch(type, newIntent ?? new Intent("android.intent.action.MAIN"));
				return;
			}
			if (s_stopped)
			{
				s_stopped = false;
				a.PerformRestart();
				a.PerformStart();
			}
			if (newIntent != null)
			{
				a.Intent = newIntent;
				a.PerformNewIntent(newIntent);
			}
			if (!s_resumed)
			{
				s_resumed = true;
				a.PerformResume();
			}
		}

		internal static void OnActivityFinishing(Activity a)
		{
			MainLoop.Current.Post(() =>
			{
				if (a != s_activity) { a.PerformDestroy(); return; }
				if (s_resumed) { s_resumed = false; a.PerformPause(); }
				if (!s_stopped) { s_stopped = true; a.PerformStop(); }
				a.PerformDestroy();
			});
		}

		/// <summary>Context.StartActivity / PendingIntent.Send: the running activity gets the intent (OnNewIntent)
		/// when it is single-top (flag or launch mode); otherwise a new instance is launched with it.</summary>
		internal static void StartActivityFromIntent(Intent intent)
		{
			var loop = MainLoop.CurrentOrNull;
			if (loop == null || loop.IsStopped) return;
			loop.Post(() =>
			{
				var a = s_activity;
				bool singleTop = (intent.Flags & ActivityFlags.SingleTop) != 0
					|| (a?.GetType().GetCustomAttribute<ActivityAttribute>()?.LaunchMode ?? Android.Content.PM.LaunchMode.Multiple) != Android.Content.PM.LaunchMode.Multiple;
				bool sameType = intent.ComponentType == null || (a != null && intent.ComponentType == a.GetType());
				if (a != null && !a.IsFinishing && sameType && singleTop) { BringToFront(intent); return; }
				if (a != null && !a.IsFinishing)
				{
					if (s_resumed) { s_resumed = false; a.PerformPause(); }
					if (!s_stopped) { s_stopped = true; a.PerformStop(); }
				}
				Launch(intent.ComponentType ?? a?.GetType() ?? FindType(ActivityTypeName), intent);
			});
		}

		/// <summary>The user taps a shown notification (the newest when index is -1): its PendingIntent is sent.</summary>
		public static string TapNotification(int index = -1)
		{
			var shown = NotificationManager.Shown;
			if (shown.Count == 0) throw new InvalidOperationException("No notification is shown.");
			var p = index < 0 ? shown[shown.Count - 1] : shown[index];
			if (p.Notification.AutoCancel) NotificationManager.Instance.Cancel(p.Tag, p.Id);
			p.Notification.ContentIntent?.Send();
			Thread.Sleep(50);
			Settle();
			return Screen();
		}

		// ---------- push ----------
		static void OnWorker(string typeName, string method, params object[] args)
		{
			var t = System.Type.GetType(typeName) ?? throw new InvalidOperationException("Not loaded: " + typeName);
			var m = t.GetMethod(method, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic) ?? throw new MissingMethodException(typeName, method);
			var task = Task.Run(() => m.Invoke(null, args));
			try { task.Wait(); }
			catch (AggregateException e)
			{
				var inner = e.InnerException is TargetInvocationException tie ? tie.InnerException : e.InnerException;
				lock (Loop.Errors) Loop.Errors.Add(inner);
				Android.Util.Log.Error("AndroidRuntime", "FATAL EXCEPTION in " + typeName + "." + method + ": " + inner);
			}
		}

		/// <summary>A Firebase data message, as FCM delivers it (the app's FirebaseMessagingService.OnMessageReceived on a worker thread).</summary>
		public static string DeliverFirebase(IDictionary<string, string> data)
		{
			OnWorker("Firebase.Messaging.FirebaseMessagingService, Firebase", "DeliverToApp", data);
			Settle();
			return Screen();
		}

		/// <summary>A new FCM token: FirebaseInstanceId.Instance.Token changes and the app's FirebaseInstanceIdService.OnTokenRefresh runs.</summary>
		public static string RefreshToken(string token)
		{
			OnWorker("Firebase.Iid.FirebaseInstanceIdService, Firebase", "RefreshInApp", token);
			Settle();
			return Screen();
		}

		/// <summary>A GCM message, as the GCM client delivers it (the app's GcmServiceBase.OnMessage with the data as intent extras).</summary>
		public static string DeliverGcm(IDictionary<string, string> data)
		{
			OnWorker("Gcm.Client.GcmClient, Gcm.Client", "DeliverMessage", data);
			Settle();
			return Screen();
		}
	}
}
