// Device stand-in: the headless Xamarin.Forms platform (what Xamarin.Forms.Platform.Android does on a
// phone, without drawing): IPlatformServices, device info, system resources, page appearance,
// IsPlatformEnabled, layout to the screen size and the alert dialogs. Not rebuilt from Xamarin.Forms.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using XDevice = Xamarin.Forms.Device;

namespace Midafen.Device
{
	sealed class HeadlessTicker : Ticker
	{
		// Animations finish at once: there is no screen to animate on.
		public override bool SystemEnabled => false;
		protected override void DisableTimer() { }
		protected override void EnableTimer() { }
	}

	sealed class HeadlessDeviceInfo : DeviceInfo
	{
		public override Size PixelScreenSize => new Size(Phone.ScreenWidthPixels, Phone.ScreenHeightPixels);
		public override Size ScaledScreenSize => new Size(Phone.ScreenWidthPixels / Phone.ScreenDensity, Phone.ScreenHeightPixels / Phone.ScreenDensity);
		public override double ScalingFactor => Phone.ScreenDensity;
	}

	sealed class HeadlessIsolatedStorage : IIsolatedStorageFile
	{
		static string Root
		{
			get
			{
				var d = Path.Combine(Android.App.Application.Context.FilesDir.AbsolutePath, "isolated");
				Directory.CreateDirectory(d);
				return d;
			}
		}
		static string Full(string p) => Path.Combine(Root, p.TrimStart('/'));
		public Task CreateDirectoryAsync(string path) { Directory.CreateDirectory(Full(path)); return Task.CompletedTask; }
		public Task<bool> GetDirectoryExistsAsync(string path) => Task.FromResult(Directory.Exists(Full(path)));
		public Task<bool> GetFileExistsAsync(string path) => Task.FromResult(File.Exists(Full(path)));
		public Task<DateTimeOffset> GetLastWriteTimeAsync(string path) => Task.FromResult((DateTimeOffset)File.GetLastWriteTimeUtc(Full(path)));
		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access));
		public Task<Stream> OpenFileAsync(string path, FileMode mode, FileAccess access, FileShare share) => Task.FromResult<Stream>(new FileStream(Full(path), mode, access, share));
	}

	/// <summary>Device.PlatformServices of the headless phone.</summary>
	sealed class HeadlessPlatformServices : IPlatformServices
	{
		static readonly HttpClient s_http = new HttpClient();

		public bool IsInvokeRequired => !MainLoop.Current.IsMainThread;
		/// <summary>
		/// Always Light here, whatever the device setting; the Android platform reads the theme
		/// from the device's UI mode.
		/// </summary>
		public OSAppTheme RequestedTheme => OSAppTheme.Light;
		public string RuntimePlatform => XDevice.Android;

		public void BeginInvokeOnMainThread(Action action) => MainLoop.Current.Post(action);
		public Ticker CreateTicker() => new HeadlessTicker();
		public Assembly[] GetAssemblies() => FormsPlatform.AppAssemblies();
		public string GetHash(string input) => GetMD5Hash(input);

		public string GetMD5Hash(string input)
		{
			using (var md5 = MD5.Create())
			{
				var bytes = md5.ComputeHash(Encoding.UTF8.GetBytes(input ?? ""));
				var sb = new StringBuilder();
				foreach (var b in bytes) sb.Append(b.ToString("x2"));
				return sb.ToString();
			}
		}

		// Xamarin.Forms' Android sizes (in device-independent units).
		public double GetNamedSize(NamedSize size, Type targetElementType, bool useOldSizes)
		{
			switch (size)
			{
				case NamedSize.Default: return typeof(Button).IsAssignableFrom(targetElementType) ? 14 : (typeof(Label).IsAssignableFrom(targetElementType) ? 14 : 18);
				case NamedSize.Micro: return 10;
				case NamedSize.Small: return 14;
				case NamedSize.Medium: return 17;
				case NamedSize.Large: return 22;
				case NamedSize.Body: return 16;
				case NamedSize.Caption: return 12;
				case NamedSize.Header: return 96;
				case NamedSize.Subtitle: return 16;
				case NamedSize.Title: return 24;
				default: return 14;
			}
		}

		/// <summary>
		/// Every name gives Color.Default; the Android platform looks the name up among Android's
		/// color resources.
		/// </summary>
		public Color GetNamedColor(string name) => Color.Default;
		public Task<Stream> GetStreamAsync(Uri uri, CancellationToken cancellationToken) => s_http.GetStreamAsync(uri, cancellationToken);
		public IIsolatedStorageFile GetUserStoreForApplication() => new HeadlessIsolatedStorage();

		public void OpenUriAction(Uri uri)
		{
			// The URI is only recorded for Phone; the Android platform starts a view intent for it
			// instead, which opens a browser or another app.
			Phone.RecordOpenedUri(uri?.ToString());
		}

		public void StartTimer(TimeSpan interval, Func<bool> callback) => MainLoop.Current.StartTimer(interval, callback);

		public void QuitApplication() => MainLoop.Current.Post(() => Phone.CurrentActivity?.Finish());

		/// <summary>A rough text measure: 0.55 em per character, 1.3 em per line; controls get Android's minimum heights.</summary>
		public SizeRequest GetNativeSize(VisualElement view, double widthConstraint, double heightConstraint)
		{
			double fontSize = 14;
			string text = null;
			double minH = 0, padW = 0;
			switch (view)
			{
				case Label l: fontSize = l.FontSize; text = l.FormattedText?.ToString() ?? l.Text; break;
				case Button b: fontSize = b.FontSize; text = b.Text; minH = 48; padW = 32; break;
				case Entry e: fontSize = e.FontSize; text = string.IsNullOrEmpty(e.Text) ? e.Placeholder : e.Text; minH = 45; padW = 8; break;
				case Editor ed: fontSize = ed.FontSize; text = string.IsNullOrEmpty(ed.Text) ? ed.Placeholder : ed.Text; minH = 45; break;
				case SearchBar sb: minH = 48; text = sb.Text ?? sb.Placeholder; break;
				case Switch _: return new SizeRequest(new Size(51, 31));
				case CheckBox _: return new SizeRequest(new Size(32, 32));
				case ProgressBar _: return new SizeRequest(new Size(Math.Min(widthConstraint, 200), 4));
				case ActivityIndicator _: return new SizeRequest(new Size(48, 48));
				case Slider _: return new SizeRequest(new Size(Math.Min(widthConstraint, 200), 40));
				case Image _: return new SizeRequest(new Size(40, 40));
				case ImageButton _: return new SizeRequest(new Size(40, 40));
				case BoxView _: return new SizeRequest(new Size(40, 40));
				case WebView _: case ListView _: case TableView _:
					return new SizeRequest(new Size(double.IsInfinity(widthConstraint) ? 360 : widthConstraint, double.IsInfinity(heightConstraint) ? 400 : heightConstraint), new Size(40, 40));
			}
			if (fontSize <= 0 || double.IsNaN(fontSize)) fontSize = 14;
			text = text ?? "";
			double charW = fontSize * 0.55, lineH = fontSize * 1.3;
			double natural = text.Length * charW + padW;
			double maxW = double.IsInfinity(widthConstraint) || widthConstraint <= 0 ? natural : widthConstraint;
			double w = Math.Min(natural, maxW);
			// With a width limit, the line count is the natural width over the limit, rounded up,
			// plus one per newline: 100 units of text in a width of 60 gives 2 lines.
			int lines = Math.Max(1, (int)Math.Ceiling(natural / Math.Max(1, maxW)));
			lines += text.Count(c => c == '\n');
			double h = Math.Max(minH, lines * lineH);
			return new SizeRequest(new Size(Math.Max(w, padW), h), new Size(Math.Min(w, 40), h));
		}
	}

	sealed class HeadlessSystemResources : ISystemResourcesProvider
	{
		public IResourceDictionary GetSystemResources()
		{
			var d = new ResourceDictionary();
			d[XDevice.Styles.TitleStyleKey] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = 24.0 } } };
			d[XDevice.Styles.SubtitleStyleKey] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = 16.0 } } };
			d[XDevice.Styles.BodyStyleKey] = new Style(typeof(Label));
			d[XDevice.Styles.CaptionStyleKey] = new Style(typeof(Label)) { Setters = { new Setter { Property = Label.FontSizeProperty, Value = 12.0 } } };
			d[XDevice.Styles.ListItemTextStyleKey] = new Style(typeof(Label));
			d[XDevice.Styles.ListItemDetailTextStyleKey] = new Style(typeof(Label));
			return d;
		}
	}

	/// <summary>Application.Properties storage: kept for the life of the process (an app restart keeps them).</summary>
	sealed class HeadlessDeserializer : IDeserializer
	{
		/// <summary>
		/// Nothing is serialized and no file is written, as the Forms deserializer would do: the
		/// dictionary is copied shallowly in and out, so the stored objects are shared, not cloned.
		/// </summary>
		static Dictionary<string, object> s_store = new Dictionary<string, object>();
		public Task<IDictionary<string, object>> DeserializePropertiesAsync()
		{
			lock (s_store) return Task.FromResult<IDictionary<string, object>>(new Dictionary<string, object>(s_store));
		}
		public Task SerializePropertiesAsync(IDictionary<string, object> properties)
		{
			lock (s_store) { s_store = new Dictionary<string, object>(properties); }
			return Task.CompletedTask;
		}
	}

	/// <summary>One dialog the app asked for and nobody answered yet.</summary>
	public sealed class PendingDialog
	{
		public string Kind { get; internal set; }      // "alert", "actionsheet" or "prompt"
		public string Title { get; internal set; }
		public string Message { get; internal set; }
		public string Accept { get; internal set; }
		public string Cancel { get; internal set; }
		public string Destruction { get; internal set; }
		public IReadOnlyList<string> Buttons { get; internal set; } = Array.Empty<string>();
		internal object Args;

		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append(Kind).Append(": ");
			if (!string.IsNullOrEmpty(Title)) sb.Append(Title);
			if (!string.IsNullOrEmpty(Message)) sb.Append(string.IsNullOrEmpty(Title) ? "" : " | ").Append(Message);
			var buttons = new List<string>();
			if (Kind == "actionsheet") { if (Destruction != null) buttons.Add(Destruction); buttons.AddRange(Buttons); if (Cancel != null) buttons.Add(Cancel); }
			else { if (Accept != null) buttons.Add(Accept); if (Cancel != null) buttons.Add(Cancel); }
			sb.Append("  [").Append(string.Join("] [", buttons)).Append("]");
			return sb.ToString();
		}
	}

	/// <summary>The platform half of Forms on the headless phone.</summary>
	static class FormsPlatform
	{
		static readonly object s_alertSubscriber = new object();
		static readonly List<PendingDialog> s_dialogs = new List<PendingDialog>();
		static readonly HashSet<Assembly> s_extra = new HashSet<Assembly>();
		static Application s_app;
		static List<Page> s_visible = new List<Page>();
		static bool s_syncing, s_dirty;
		static readonly HashSet<Page> s_watched = new HashSet<Page>();
		internal static bool AppVisible;

		public static bool IsInitialized { get; private set; }

		internal static IReadOnlyList<PendingDialog> Dialogs { get { lock (s_dialogs) return s_dialogs.ToList(); } }

		internal static void AddAssembly(Assembly a) { if (a != null) lock (s_extra) s_extra.Add(a); }

		/// <summary>The loaded assemblies plus every non-framework assembly the app's ones reference.</summary>
		internal static Assembly[] AppAssemblies()
		{
			var result = new List<Assembly>(AppDomain.CurrentDomain.GetAssemblies());
			var seen = new HashSet<string>(result.Select(a => a.GetName().Name));
			var todo = new Queue<Assembly>();
			lock (s_extra) foreach (var a in s_extra) { todo.Enqueue(a); if (seen.Add(a.GetName().Name)) result.Add(a); }
			foreach (var a in result.ToList()) if (!IsFramework(a.GetName().Name)) todo.Enqueue(a);
			while (todo.Count > 0)
			{
				var a = todo.Dequeue();
				AssemblyName[] refs;
				try { refs = a.GetReferencedAssemblies(); } catch { continue; }
				foreach (var r in refs)
				{
					if (IsFramework(r.Name) || !seen.Add(r.Name)) continue;
					try { var loaded = Assembly.Load(r); result.Add(loaded); todo.Enqueue(loaded); }
					catch { }
				}
			}
			return result.Where(a => !a.IsDynamic).Distinct().ToArray();
		}

		static bool IsFramework(string name) =>
			name == null || name.StartsWith("System", StringComparison.Ordinal) || name.StartsWith("Microsoft.", StringComparison.Ordinal)
			|| name == "mscorlib" || name == "netstandard" || name.StartsWith("xunit", StringComparison.Ordinal)
			|| name.StartsWith("Xamarin.Forms", StringComparison.Ordinal);

		/// <summary>Forms.Init: platform services, device info, idiom, the Internals services, dependency scan.</summary>
		internal static void Init(Android.Content.Context context)
		{
			HttpActivity.EnsureStarted();
			MainLoop.StartNew();
			XDevice.PlatformServices = new HeadlessPlatformServices();
			if (XDevice.info == null) XDevice.Info = new HeadlessDeviceInfo();
			XDevice.SetIdiom(TargetIdiom.Phone);
			XDevice.SetFlowDirection(FlowDirection.LeftToRight);
			DependencyService.Register<ISystemResourcesProvider, HeadlessSystemResources>();
			DependencyService.Register<IDeserializer, HeadlessDeserializer>();
			AddAssembly(context?.GetType().Assembly);
			AddAssembly(Assembly.GetEntryAssembly());
			Xamarin.Forms.Internals.Registrar.ExtraAssemblies = AppAssemblies();
			Xamarin.Forms.Internals.Registrar.RegisterAll(Array.Empty<Type>());
			// A scan done before (by another Start in this process) misses assemblies loaded since.
			foreach (var a in AppAssemblies()) RegisterDependencies(a);
			IsInitialized = true;
		}

		static readonly HashSet<Type> s_registered = new HashSet<Type>();
		static readonly MethodInfo s_register = typeof(DependencyService).GetMethods().First(m => m.Name == "Register" && m.GetGenericArguments().Length == 1);

		static void RegisterDependencies(Assembly a)
		{
			IList<CustomAttributeData> attrs;
			try { attrs = a.GetCustomAttributesData(); } catch { return; }
			foreach (var d in attrs)
			{
				if (d.AttributeType != typeof(DependencyAttribute) || d.ConstructorArguments.Count == 0) continue;
				if (!(d.ConstructorArguments[0].Value is Type impl)) continue;
				lock (s_registered) if (!s_registered.Add(impl)) continue;
				s_register.MakeGenericMethod(impl).Invoke(null, null);
			}
		}

		/// <summary>LoadApplication: the app becomes Current, its pages are tracked, its dialogs answered here.</summary>
		internal static void Attach(Application app)
		{
			Detach();
			s_app = app;
			Application.SetCurrentApplication(app);
			app.PropertyChanged += OnAppPropertyChanged;
			app.ModalPushed += OnModal;
			app.ModalPopped += OnModalPopped;
			// Dialogs are queued here instead of being shown as Android alert dialogs; each stays
			// pending until AnswerDialog settles its arguments.
			MessagingCenter.Subscribe<Page, AlertArguments>(s_alertSubscriber, Page.AlertSignalName, (p, a) => AddDialog(new PendingDialog
			{
				Kind = "alert", Title = a.Title, Message = a.Message, Accept = a.Accept, Cancel = a.Cancel, Args = a,
			}));
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(s_alertSubscriber, Page.ActionSheetSignalName, (p, a) => AddDialog(new PendingDialog
			{
				Kind = "actionsheet", Title = a.Title, Cancel = a.Cancel, Destruction = a.Destruction, Buttons = (a.Buttons ?? Enumerable.Empty<string>()).ToList(), Args = a,
			}));
			MessagingCenter.Subscribe<Page, PromptArguments>(s_alertSubscriber, Page.PromptSignalName, (p, a) => AddDialog(new PendingDialog
			{
				Kind = "prompt", Title = a.Title, Message = a.Message, Accept = a.Accept, Cancel = a.Cancel, Args = a,
			}));
			MainLoop.Current.AfterEachItem = Pass;
		}

		internal static void Detach()
		{
			MessagingCenter.Unsubscribe<Page, AlertArguments>(s_alertSubscriber, Page.AlertSignalName);
			MessagingCenter.Unsubscribe<Page, ActionSheetArguments>(s_alertSubscriber, Page.ActionSheetSignalName);
			MessagingCenter.Unsubscribe<Page, PromptArguments>(s_alertSubscriber, Page.PromptSignalName);
			if (s_app != null)
			{
				s_app.PropertyChanged -= OnAppPropertyChanged;
				s_app.ModalPushed -= OnModal;
				s_app.ModalPopped -= OnModalPopped;
			}
			foreach (var p in s_watched) p.PropertyChanged -= OnPagePropertyChanged;
			s_watched.Clear();
			s_visible = new List<Page>();
			s_app = null;
			lock (s_dialogs) s_dialogs.Clear();
			WebViews.Reset();
		}

		static void AddDialog(PendingDialog d)
		{
			lock (s_dialogs) s_dialogs.Add(d);
			Android.Util.Log.Info("Dialog", d.ToString());
		}

		/// <summary>Answers the newest pending dialog. For an action sheet, choice is the button text.</summary>
		internal static bool AnswerDialog(bool accept, string choice = null)
		{
			PendingDialog d;
			lock (s_dialogs)
			{
				d = s_dialogs.LastOrDefault();
				if (d == null) return false;
				s_dialogs.Remove(d);
			}
			switch (d.Args)
			{
				case AlertArguments a: a.SetResult(accept); break;
				// An action sheet accepted with no choice resolves to its first button, or to the
				// destruction button if it has no buttons; declining gives the cancel text.
				case ActionSheetArguments s: s.SetResult(choice ?? (accept ? (s.Buttons?.FirstOrDefault() ?? s.Destruction) : s.Cancel)); break;
				// A prompt accepted with no choice returns its initial value, or an empty string
				// if that is null; declining returns null.
				case PromptArguments p: p.SetResult(accept ? (choice ?? p.InitialValue ?? "") : null); break;
			}
			return true;
		}

		static void OnAppPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			if (e.PropertyName == nameof(Application.MainPage))
			{
				// A new main page replaces the whole window, modal pages included (as the Android platform does).
				var modals = s_app?.NavigationProxy?.ModalStack?.ToList() ?? new List<Page>();
				if (modals.Count > 0)
				{
					var stack = typeof(NavigationProxy).GetField("_modalStack", BindingFlags.Instance | BindingFlags.NonPublic)?.GetValue(s_app.NavigationProxy);
					if (stack is Lazy<List<Page>> lazy && lazy.IsValueCreated) lazy.Value.Clear();
				}
				SyncVisible();
			}
		}

		static void OnModal(object sender, ModalPushedEventArgs e) => SyncVisible();
		static void OnModalPopped(object sender, ModalPoppedEventArgs e) => SyncVisible();

		static void OnPagePropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "CurrentPage": case "Detail": case "Flyout": case "Master": case "IsPresented": case "Content":
					SyncVisible();
					break;
			}
		}

		/// <summary>The page at the top: the newest modal page, else the main page.</summary>
		internal static Page RootPage
		{
			get
			{
				var app = s_app;
				if (app == null) return null;
				var modals = app.NavigationProxy?.ModalStack;
				if (modals != null && modals.Count > 0) return modals[modals.Count - 1];
				return app.MainPage;
			}
		}

		/// <summary>The pages shown now: the root page, the current pages of containers, and pages hosted in views.</summary>
		internal static List<Page> ComputeVisible()
		{
			var list = new List<Page>();
			var root = RootPage;
			if (root != null && AppVisible) VisitPage(root, list, 0);
			return list;
		}

		static void VisitPage(Page p, List<Page> list, int depth)
		{
			if (p == null || list.Contains(p) || depth > 20) return;
			list.Add(p);
			switch (p)
			{
				case NavigationPage np: VisitPage(np.CurrentPage, list, depth + 1); break;
				case FlyoutPage fp: VisitPage(fp.Flyout, list, depth + 1); VisitPage(fp.Detail, list, depth + 1); break;
				case IPageContainer<Page> pc: VisitPage(pc.CurrentPage, list, depth + 1); break;
				default:
					foreach (var hosted in ViewTree.HostedPages(p)) VisitPage(hosted, list, depth + 1);
					break;
			}
		}

		internal static void SyncVisible()
		{
			if (s_app == null) return;
			if (s_syncing) { s_dirty = true; return; }
			s_syncing = true;
			try
			{
				int rounds = 0;
				do
				{
					s_dirty = false;
					SyncOnce();
				} while (s_dirty && ++rounds < 50);
			}
			finally { s_syncing = false; }
		}

		static void SyncOnce()
		{
			var now = ComputeVisible();
			var before = s_visible;
			s_visible = now;
			foreach (var p in now)
			{
				if (s_watched.Add(p)) p.PropertyChanged += OnPagePropertyChanged;
				ViewTree.EnablePlatform(p);
			}
			foreach (var p in Enumerable.Reverse(before).Where(p => !now.Contains(p)).ToList())
			{
				try { p.SendDisappearing(); } catch (Exception e) { MainLoop.Current.Report(e); }
			}
			LayoutRoot();
			foreach (var p in now.Where(p => !before.Contains(p)).ToList())
			{
				if (!s_visible.Contains(p)) continue;
				try { p.SendAppearing(); } catch (Exception e) { MainLoop.Current.Report(e); }
			}
		}

		static void LayoutRoot()
		{
			var root = RootPage;
			if (root == null) return;
			try
			{
				// Pages are sized to the whole screen in device-independent units, Phone's pixel
				// size divided by its density, with nothing taken off for status or navigation
				// bars.
				var rect = new Rectangle(0, 0, Phone.ScreenWidthPixels / Phone.ScreenDensity, Phone.ScreenHeightPixels / Phone.ScreenDensity);
				if (root.Bounds != rect) root.Layout(rect);
				else if (s_visible.Any(p => p.Width <= 0)) root.ForceLayout();
			}
			catch (Exception e) { Android.Util.Log.Warn("Layout", e.Message); }
		}

		/// <summary>Runs after every main-thread item: page appearance, platform flags, web view loads.</summary>
		internal static void Pass()
		{
			if (s_app == null) return;
			SyncVisible();
			foreach (var p in s_visible.ToList()) ViewTree.EnablePlatform(p);
		}

		/// <summary>The activity paused or resumed: the shown pages disappear or appear again.</summary>
		internal static void SetAppVisible(bool visible)
		{
			AppVisible = visible;
			SyncVisible();
		}
	}
}
