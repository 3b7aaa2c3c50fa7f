// Device stand-in: the phone's browser component behind Xamarin.Forms WebView (what Android's
// WebViewRenderer + android.webkit.WebView do), without drawing. A page's HTML is parsed with
// AngleSharp; scripts the app injects (Eval / EvaluateJavaScriptAsync) run in Jint against a small
// DOM (document, elements, location, console, setTimeout). The page's own <script> tags are not run.
// Server redirects are followed hop by hop (each reported through Navigating), cookies are kept in
// Android.Webkit.CookieManager, and a form's submit button sends the form.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using AngleSharp.Dom;
using AngleSharp.Html.Dom;
using AngleSharp.Html.Parser;
using Jint;
using Jint.Native;
using Xamarin.Forms;

namespace Midafen.Device
{
	/// <summary>A script the app ran in a web view.</summary>
	public sealed class WebScript
	{
		public string Url { get; internal set; }
		public string Script { get; internal set; }
		public string Result { get; internal set; }
		public string Error { get; internal set; }
		public override string ToString() => $"{Url}: {Script} => {(Error != null ? "error: " + Error : Result)}";
	}

	static class WebViews
	{
		static readonly ConditionalWeakTable<WebView, WebState> s_states = new ConditionalWeakTable<WebView, WebState>();
		// Redirects and cookies are handled below, as the browser does (Android.Webkit.CookieManager holds the cookies).
		static readonly HttpClient s_http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false });
		static readonly List<WebScript> s_scripts = new List<WebScript>();
		internal static readonly List<string> Navigations = new List<string>();

		internal static IReadOnlyList<WebScript> Scripts { get { lock (s_scripts) return s_scripts.ToList(); } }

		internal static void Reset()
		{
			lock (s_scripts) s_scripts.Clear();
			lock (Navigations) Navigations.Clear();
		}

		internal static WebState State(WebView wv) => s_states.TryGetValue(wv, out var s) ? s : null;

		/// <summary>The renderer for this web view is created: it follows Source and answers script calls.</summary>
		internal static void Attach(WebView wv)
		{
			if (s_states.TryGetValue(wv, out _)) return;
			var st = new WebState(wv);
			s_states.Add(wv, st);
			wv.PropertyChanged += (s, e) => { if (e.PropertyName == WebView.SourceProperty.PropertyName && !st.IgnoreSourceChanges) st.ScheduleLoad(); };
			wv.EvalRequested += (s, e) => Run(() => st.Eval(e.Script, false));
			wv.EvaluateJavaScriptRequested += script => Task.FromResult(Run(() => st.Eval(script, true)));
			wv.GoBackRequested += (s, e) => MainLoop.Current.Post(st.GoBack);
			wv.ReloadRequested += (s, e) => st.ScheduleLoad();
			if (wv.Source != null) st.ScheduleLoad();
		}

		static string Run(Func<string> f)
		{
			var loop = MainLoop.Current;
			if (loop.IsMainThread) return f();
			return loop.Invoke(f);
		}

		internal static void Record(WebScript s) { lock (s_scripts) s_scripts.Add(s); }

		/// <summary>
		/// GET (or POST of a form) with the browser's cookies; a server redirect is followed after redirecting(url)
		/// agrees (Android reports each hop to the app; false = cancelled: null is returned). finalUrl = the page shown.
		/// </summary>
		internal static async Task<string> Fetch(string url, Func<string, bool> redirecting = null, HttpContent form = null, Action<string> finalUrl = null)
		{
			var uri = new Uri(url);
			if (uri.IsFile)
			{
				var path = Uri.UnescapeDataString(uri.LocalPath);
				if (File.Exists(path)) return File.ReadAllText(path);
				if (Directory.Exists(path) && File.Exists(Path.Combine(path, "index.html"))) return File.ReadAllText(Path.Combine(path, "index.html"));
				throw new FileNotFoundException("net::ERR_FILE_NOT_FOUND " + url);
			}
			var cookies = Android.Webkit.CookieManager.Instance;
			for (int hop = 0; ; hop++)
			{
				var req = new HttpRequestMessage(form != null ? HttpMethod.Post : HttpMethod.Get, uri) { Content = form };
				var cookie = cookies.GetCookie(uri.AbsoluteUri);
				if (cookie != null) req.Headers.TryAddWithoutValidation("Cookie", cookie);
				using (var resp = await s_http.SendAsync(req))
				{
					if (resp.Headers.TryGetValues("Set-Cookie", out var set)) foreach (var c in set) cookies.SetCookie(uri.AbsoluteUri, c);
					int code = (int)resp.StatusCode;
					// After the twentieth hop a further 3xx is not followed.
					// EnsureSuccessStatusCode then throws for it, and LoadUrl turns that into its
					// "Webpage not available" page.
					if (code >= 300 && code < 400 && resp.Headers.Location != null && hop < 20)
					{
						uri = new Uri(uri, resp.Headers.Location);
						// Every redirect drops the form body and continues as a GET. Browsers do
						// this for 301, 302 and 303 after a POST, but for 307 and 308 they resend
						// the same method and body.
						form = null;
						if (redirecting != null && !redirecting(uri.AbsoluteUri)) return null;
						continue;
					}
					resp.EnsureSuccessStatusCode();
					finalUrl?.Invoke(uri.AbsoluteUri);
					return await resp.Content.ReadAsStringAsync();
				}
			}
		}

		// ---------- the screen ----------
		internal static void AddNodes(WebView wv, ScreenNode node, int depth, List<ScreenNode> nodes)
		{
			Attach(wv);
			var st = State(wv);
			if (st?.Doc == null) { node.Text = st?.Loading == true ? "(loading)" : "(blank)"; return; }
			var doc = st.Doc;
			node.Text = string.IsNullOrWhiteSpace(doc.Title) ? (st.Url ?? "") : "\"" + ViewTree.OneLine(doc.Title) + "\"";
			var text = ViewTree.OneLine(string.Join(" ", (doc.Body?.Descendants<IText>() ?? Enumerable.Empty<IText>())
				.Where(t => !(t.ParentElement is IHtmlScriptElement) && !(t.ParentElement is IHtmlStyleElement)).Select(t => t.Data)));
			if (text.Length > 400) text = text.Substring(0, 400) + "…";
			if (text.Length > 0) nodes.Add(new ScreenNode { Kind = "text", Text = text, Depth = depth + 1, Web = wv });
			var links = st.Links();
			for (int i = 0; i < links.Count && i < 60; i++)
			{
				var a = links[i];
				var label = LinkText(a);
				var href = a.GetAttribute("href") ?? "";
				nodes.Add(new ScreenNode
				{
					Kind = "link", Text = label + " -> " + href, Depth = depth + 1, Web = wv, LinkIndex = i, Href = href, Tappable = true,
					Name = a.Id, Element = wv, Flags = a.ClassList.Contains("app-ignore") ? "(app-ignore)" : null,
				});
			}
			foreach (var f in doc.QuerySelectorAll("input[name]").OfType<IHtmlInputElement>().Where(f => f.Type != "hidden" && f.Type != "submit"))
			{
				var password = f.Type == "password";
				nodes.Add(new ScreenNode { Kind = password ? "password" : "input", Text = "\"" + (password ? new string('•', f.Value.Length) : f.Value) + "\"", Depth = depth + 1, Web = wv, Name = f.Name, Element = f });
			}
		}

		internal static string LinkText(IElement a)
		{
			var t = ViewTree.OneLine(a.TextContent);
			if (string.IsNullOrEmpty(t)) t = a.GetAttribute("title") ?? a.QuerySelector("img")?.GetAttribute("alt") ?? "";
			return t;
		}
	}

	sealed class WebState
	{
		/// <summary>
		/// This DOM does less than a browser's. appendChild, removeChild and insertBefore only
		/// return their argument without changing the page. classList methods do nothing, and
		/// contains is always false. document.cookie is a fixed empty string rather than the page's
		/// cookies. location.reload, focus and blur do nothing. location.replace navigates like
		/// assign, so it adds a history entry. Setting location.hash only logs. DOMContentLoaded
		/// and load listeners run once from a zero timer, whenever they are added.
		/// </summary>
		const string Prelude = @"
var window = this; var self = this; var __els = []; var __timers = {};
function __list(json){ var a = JSON.parse(json); var r = []; for (var k = 0; k < a.length; k++) r.push(__el(a[k])); return r; }
function __el(i){
  if (i === null || i === undefined || i < 0) return null;
  var e = __els[i]; if (e) return e;
  e = { __i: i, __l: {}, nodeType: 1, style: {}, dataset: {},
    getAttribute: function(n){ return __attr(this.__i, String(n)); },
    setAttribute: function(n, v){ __setattr(this.__i, String(n), String(v)); },
    hasAttribute: function(n){ return __attr(this.__i, String(n)) !== null; },
    removeAttribute: function(n){ __setattr(this.__i, String(n), null); },
    addEventListener: function(t, f){ (this.__l[t] = this.__l[t] || []).push(f); },
    removeEventListener: function(t, f){ var a = this.__l[t]; if (a) { var k = a.indexOf(f); if (k >= 0) a.splice(k, 1); } },
    querySelectorAll: function(s){ return __list(__qsa(this.__i, String(s))); },
    querySelector: function(s){ var l = this.querySelectorAll(s); return l.length ? l[0] : null; },
    getElementsByTagName: function(t){ return this.querySelectorAll(t); },
    getElementsByClassName: function(c){ return this.querySelectorAll('.' + String(c).trim().split(/\s+/).join('.')); },
    scrollIntoView: function(){ __log('scrollIntoView ' + (this.id ? '#' + this.id : this.tagName)); },
    click: function(){ __clickfromjs(this.__i); },
    focus: function(){}, blur: function(){},
    appendChild: function(c){ return c; }, removeChild: function(c){ return c; }, insertBefore: function(c){ return c; },
    classList: { add: function(){}, remove: function(){}, toggle: function(){}, contains: function(){ return false; } }
  };
  Object.defineProperty(e, 'tagName', { get: function(){ return __tag(this.__i); } });
  Object.defineProperty(e, 'nodeName', { get: function(){ return __tag(this.__i); } });
  Object.defineProperty(e, 'id', { get: function(){ return __attr(this.__i, 'id') || ''; }, set: function(v){ __setattr(this.__i, 'id', String(v)); } });
  Object.defineProperty(e, 'className', { get: function(){ return __attr(this.__i, 'class') || ''; }, set: function(v){ __setattr(this.__i, 'class', String(v)); } });
  Object.defineProperty(e, 'href', { get: function(){ return __href(this.__i); } });
  Object.defineProperty(e, 'textContent', { get: function(){ return __text(this.__i); }, set: function(v){ __settext(this.__i, String(v)); } });
  Object.defineProperty(e, 'innerText', { get: function(){ return __text(this.__i); }, set: function(v){ __settext(this.__i, String(v)); } });
  Object.defineProperty(e, 'innerHTML', { get: function(){ return __html(this.__i); }, set: function(v){ __sethtml(this.__i, String(v)); } });
  Object.defineProperty(e, 'parentNode', { get: function(){ return __el(__parent(this.__i)); } });
  Object.defineProperty(e, 'parentElement', { get: function(){ return __el(__parent(this.__i)); } });
  Object.defineProperty(e, 'children', { get: function(){ return __list(__qsa(this.__i, ':scope > *')); } });
  __els[i] = e; return e;
}
var document = {
  nodeType: 9, readyState: 'complete', cookie: '',
  querySelectorAll: function(s){ return __list(__qsa(-1, String(s))); },
  querySelector: function(s){ var l = this.querySelectorAll(s); return l.length ? l[0] : null; },
  getElementById: function(id){ return __el(__byid(String(id))); },
  getElementsByTagName: function(t){ return this.querySelectorAll(t); },
  getElementsByClassName: function(c){ return this.querySelectorAll('.' + String(c).trim().split(/\s+/).join('.')); },
  createElement: function(t){ return __el(__create(String(t))); },
  addEventListener: function(t, f){ if (t === 'DOMContentLoaded' || t === 'load') setTimeout(f, 0); },
  removeEventListener: function(){}
};
Object.defineProperty(document, 'title', { get: function(){ return __title(); } });
Object.defineProperty(document, 'body', { get: function(){ return __el(__body()); } });
Object.defineProperty(document, 'documentElement', { get: function(){ return __el(__root()); } });
var __location = {
  assign: function(u){ __navigate(String(u)); }, replace: function(u){ __navigate(String(u)); }, reload: function(){},
  toString: function(){ return __url(); }
};
Object.defineProperty(__location, 'href', { get: function(){ return __url(); }, set: function(v){ __navigate(String(v)); } });
Object.defineProperty(__location, 'hash', { get: function(){ var u = __url(); var k = u.indexOf('#'); return k < 0 ? '' : u.substring(k); }, set: function(v){ __log('location.hash=' + v); } });
Object.defineProperty(this, 'location', { get: function(){ return __location; }, set: function(v){ __navigate(String(v)); } });
Object.defineProperty(document, 'location', { get: function(){ return __location; }, set: function(v){ __navigate(String(v)); } });
function __fmt(args){ var r = []; for (var k = 0; k < args.length; k++) { var a = args[k]; try { r.push(typeof a === 'object' ? JSON.stringify(a) : String(a)); } catch (x) { r.push(String(a)); } } return r.join(' '); }
var console = { log: function(){ __log(__fmt(arguments)); }, info: function(){ __log(__fmt(arguments)); }, warn: function(){ __log(__fmt(arguments)); }, error: function(){ __log(__fmt(arguments)); }, debug: function(){ __log(__fmt(arguments)); } };
function alert(m){ __log('alert(' + m + ') ignored: no WebChromeClient'); }
function setTimeout(f, ms){ var id = __timer(ms | 0); __timers[id] = f; return id; }
function setInterval(f, ms){ return setTimeout(f, ms); }
function clearTimeout(id){ delete __timers[id]; }
function clearInterval(id){ delete __timers[id]; }
function __fire(id){ var f = __timers[id]; delete __timers[id]; if (typeof f === 'function') f(); else if (typeof f === 'string') eval(f); }
var navigator = { userAgent: 'Mozilla/5.0 (Linux; Android 9; Headless Phone) AppleWebKit/537.36 (KHTML, like Gecko) Chrome/74.0 Mobile Safari/537.36', platform: 'Linux armv8l', language: 'en' };
function __stringify(v){ try { var s = JSON.stringify(v); return s === undefined ? 'null' : s; } catch (e) { return 'null'; } }
function __click(i){
  var e = __el(i);
  var ev = { type: 'click', target: e, currentTarget: e, defaultPrevented: false, preventDefault: function(){ this.defaultPrevented = true; }, stopPropagation: function(){} };
  var r;
  if (typeof e.onclick === 'function') r = e.onclick.call(e, ev);
  else { var attr = e.getAttribute('onclick'); if (attr) r = (new Function('event', attr)).call(e, ev); }
  var ls = (e.__l['click'] || []).slice();
  for (var k = 0; k < ls.length; k++) ls[k].call(e, ev);
  return (r === false || ev.defaultPrevented) ? 'prevented' : 'default';
}
";

		readonly WebView _wv;
		readonly List<IElement> _els = new List<IElement>();
		readonly Stack<(string html, string baseUrl, string url)> _history = new Stack<(string, string, string)>();
		int _timerIds;
		Engine _js;

		internal bool IgnoreSourceChanges;
		internal bool Loading;
		internal IHtmlDocument Doc;
		internal string Url;
		internal string BaseUrl;
		string _html;
		int _generation;

		public WebState(WebView wv) { _wv = wv; }

		internal void ScheduleLoad()
		{
			Loading = true;
			int gen = ++_generation;
			MainLoop.Current.Post(async () =>
			{
				if (gen != _generation) return;
				try { await LoadSource(_wv.Source, gen); }
				catch (Exception e) { MainLoop.Current.Report(e); }
			});
		}

		async Task LoadSource(WebViewSource src, int gen)
		{
			switch (src)
			{
				case HtmlWebViewSource h:
					{
						var baseUrl = string.IsNullOrEmpty(h.BaseUrl) ? null : h.BaseUrl;
						if (baseUrl == null)
						{
							// Android loads it under file:///android_asset/ and reports neither Navigating nor Navigated.
							Android.Util.Log.Warn("WebView", "HTML without BaseUrl: loaded under file:///android_asset/, no Navigating/Navigated (as on Android)");
							Show(h.Html, "file:///android_asset/", "file:///android_asset/", false);
							return;
						}
						if (!SendNavigating(baseUrl, src)) { await SendNavigated(baseUrl, WebNavigationResult.Cancel); return; }
						Show(h.Html, baseUrl, baseUrl, true);
						await SendNavigated(baseUrl, WebNavigationResult.Success);
						return;
					}
				case UrlWebViewSource u:
					await LoadUrl(u.Url, gen, true);
					return;
				case null:
					Loading = false;
					return;
			}
		}

		async Task LoadUrl(string url, int gen, bool ask, HttpContent form = null)
		{
			if (string.IsNullOrEmpty(url)) { Loading = false; return; }
			if (ask && !SendNavigating(url, new UrlWebViewSource { Url = url })) { Loading = false; return; }
			string html;
			var result = WebNavigationResult.Success;
			try
			{
				html = await WebViews.Fetch(url, u => gen == _generation && SendNavigating(u, new UrlWebViewSource { Url = u }), form, u => url = u);
				if (html == null) { Loading = false; return; }
			}
			catch (Exception e)
			{
				html = "<html><head><title>Webpage not available</title></head><body><h2>Webpage not available</h2><p>" + System.Net.WebUtility.HtmlEncode(url) + "</p><p>" + System.Net.WebUtility.HtmlEncode(e.Message) + "</p></body></html>";
				result = WebNavigationResult.Failure;
			}
			if (gen != _generation) return;
			Show(html, url, url, true);
			await SendNavigated(url, result);
		}

		/// <summary>The app's async Navigating handlers of the load under way: an async void method reports its start
		/// and end to the context current where it starts; its awaits go on on the main loop.</summary>
		sealed class Handlers : SynchronizationContext
		{
			int _running;
			public override void OperationStarted() => Interlocked.Increment(ref _running);
			public override void OperationCompleted() => Interlocked.Decrement(ref _running);
			public override void Post(SendOrPostCallback d, object state) => MainLoop.Current.Post(d, state);
			public override void Send(SendOrPostCallback d, object state) => MainLoop.Current.Send(d, state);
			public bool Running => Volatile.Read(ref _running) > 0;
		}

		Handlers _navigating;

		bool SendNavigating(string url, WebViewSource src)
		{
			lock (WebViews.Navigations) WebViews.Navigations.Add(url);
			var args = new WebNavigatingEventArgs(WebNavigationEvent.NewPage, src, url);
			var loop = SynchronizationContext.Current;
			SynchronizationContext.SetSynchronizationContext(_navigating ??= new Handlers());
			try { _wv.SendNavigating(args); }
			finally { SynchronizationContext.SetSynchronizationContext(loop); }
			return !args.Cancel;
		}

		async Task SendNavigated(string url, WebNavigationResult result)
		{
			// A phone reports a page loaded after network round trips and drawing, long after the app's Navigating
			// handlers for it (each hop of a redirect) have ended: Navigated waits for them, the loop running, 5 s at most.
			var handlers = _navigating;
			_navigating = null;
			var waited = System.Diagnostics.Stopwatch.StartNew();
			while (handlers != null && handlers.Running && waited.Elapsed < TimeSpan.FromSeconds(5)) await Task.Delay(10);
			// As Android's renderer does: Source becomes the page's URL (without a reload), then Navigated.
			var src = new UrlWebViewSource { Url = url };
			IgnoreSourceChanges = true;
			try { ((IElementController)_wv).SetValueFromRenderer(WebView.SourceProperty, src); }
			finally { IgnoreSourceChanges = false; }
			((IWebViewController)_wv).CanGoBack = _history.Count > 0;
			_wv.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, src, url, result));
		}

		void Show(string html, string baseUrl, string url, bool keepHistory)
		{
			if (keepHistory && Doc != null && _html != null) _history.Push((_html, BaseUrl, Url));
			_html = html ?? "";
			BaseUrl = baseUrl;
			Url = url;
			Doc = new HtmlParser().ParseDocument(_html);
			_els.Clear();
			_js = null;
			Loading = false;
		}

		internal async void GoBack()
		{
			if (_history.Count == 0) return;
			var (html, baseUrl, url) = _history.Pop();
			_html = null;
			if (!SendNavigating(url, new UrlWebViewSource { Url = url })) return;
			Show(html, baseUrl, url, false);
			await SendNavigated(url, WebNavigationResult.Success);
		}

		/// <summary>Links and a form's submit buttons (what a finger can follow).</summary>
		internal List<IElement> Links() => Doc?.QuerySelectorAll("a[href], form button:not([type=button]):not([type=reset]), form input[type=submit]").ToList() ?? new List<IElement>();

		int IndexOf(IElement e)
		{
			if (e == null) return -1;
			int i = _els.IndexOf(e);
			if (i >= 0) return i;
			_els.Add(e);
			return _els.Count - 1;
		}

		IElement At(int i) => i >= 0 && i < _els.Count ? _els[i] : null;

		/// <summary>A link's target as the browser reports it: absolute URLs as written, relative ones against the base.</summary>
		string Resolve(string href)
		{
			if (string.IsNullOrEmpty(href)) return Url;
			if (System.Text.RegularExpressions.Regex.IsMatch(href, "^[A-Za-z][A-Za-z0-9+.-]*:")) return href;
			var baseUrl = Url != null && !Url.StartsWith("file:///android_asset", StringComparison.Ordinal) ? Url : BaseUrl;
			if (baseUrl != null && Uri.TryCreate(baseUrl, UriKind.Absolute, out var b) && Uri.TryCreate(b, href, out var r)) return r.AbsoluteUri;
			return href;
		}

		Engine Js
		{
			get
			{
				if (_js != null) return _js;
				if (Doc == null) { Doc = new HtmlParser().ParseDocument("<html><head></head><body></body></html>"); Url ??= "about:blank"; }
				// Jint stops a script that runs longer than 10 seconds or nests deeper than 256
				// calls. The stop surfaces as an error (Eval then returns "null"). Android's
				// WebView puts no such limits on page scripts.
				var js = new Engine(o => o.TimeoutInterval(TimeSpan.FromSeconds(10)).LimitRecursion(256));
				js.SetValue("__log", new Action<string>(m => Android.Util.Log.Debug("chromium", "[console] " + m)));
				js.SetValue("__attr", new Func<int, string, string>((i, n) => At(i)?.GetAttribute(n)));
				js.SetValue("__setattr", new Action<int, string, string>((i, n, v) => { var e = At(i); if (e == null) return; if (v == null) e.RemoveAttribute(n); else e.SetAttribute(n, v); }));
				js.SetValue("__tag", new Func<int, string>(i => At(i)?.TagName));
				js.SetValue("__href", new Func<int, string>(i => { var h = At(i)?.GetAttribute("href"); return h == null ? "" : Resolve(h); }));
				js.SetValue("__text", new Func<int, string>(i => At(i)?.TextContent ?? ""));
				js.SetValue("__settext", new Action<int, string>((i, v) => { var e = At(i); if (e != null) e.TextContent = v; }));
				js.SetValue("__html", new Func<int, string>(i => At(i)?.InnerHtml ?? ""));
				js.SetValue("__sethtml", new Action<int, string>((i, v) => { var e = At(i); if (e != null) e.InnerHtml = v; }));
				js.SetValue("__parent", new Func<int, int>(i => IndexOf(At(i)?.ParentElement)));
				js.SetValue("__qsa", new Func<int, string, string>((scope, sel) =>
				{
					IEnumerable<IElement> found;
					try { found = scope < 0 ? Doc.QuerySelectorAll(sel) : (At(scope)?.QuerySelectorAll(sel) ?? Enumerable.Empty<IElement>()); }
					catch (Exception e) { throw new Jint.Runtime.JavaScriptException("SyntaxError: '" + sel + "' is not a valid selector (" + e.Message + ")"); }
					return "[" + string.Join(",", found.Select(IndexOf)) + "]";
				}));
				js.SetValue("__byid", new Func<string, int>(id => IndexOf(Doc.GetElementById(id))));
				js.SetValue("__create", new Func<string, int>(t => IndexOf(Doc.CreateElement(t))));
				js.SetValue("__title", new Func<string>(() => Doc.Title ?? ""));
				js.SetValue("__body", new Func<int>(() => IndexOf(Doc.Body)));
				js.SetValue("__root", new Func<int>(() => IndexOf(Doc.DocumentElement)));
				js.SetValue("__url", new Func<string>(() => Url ?? "about:blank"));
				js.SetValue("__navigate", new Action<string>(u => { var target = Resolve(u); MainLoop.Current.Post(() => NavigateFromPage(target)); }));
				js.SetValue("__clickfromjs", new Action<int>(i => MainLoop.Current.Post(() => Click(At(i)))));
				// Every timer fires once and is dropped if the page has since got a new engine.
				// setInterval in the prelude uses the same one-shot timer, so unlike in a browser
				// an interval callback runs only once.
				js.SetValue("__timer", new Func<int, int>(ms =>
				{
					int id = ++_timerIds;
					var engine = _js;
					MainLoop.Current.StartTimer(TimeSpan.FromMilliseconds(Math.Max(0, ms)), () =>
					{
						if (engine != _js) return false;
						try { engine.Invoke("__fire", id); } catch (Exception e) { Android.Util.Log.Warn("chromium", "timer: " + e.Message); }
						return false;
					});
					return id;
				}));
				js.Execute(Prelude);
				_js = js;
				return js;
			}
		}

		/// <summary>Runs a script the app sent; the result is its value as JSON (Android's evaluateJavascript), "null" on error.</summary>
		internal string Eval(string script, bool wantResult)
		{
			var rec = new WebScript { Url = Url, Script = script };
			try
			{
				var v = Js.Evaluate(script ?? "");
				string result = "null";
				if (wantResult && !v.IsUndefined())
				{
					var s = Js.Invoke("__stringify", v);
					result = s.IsString() ? s.AsString() : "null";
				}
				rec.Result = result;
				return result;
			}
			catch (Exception e)
			{
				rec.Error = e.Message;
				Android.Util.Log.Warn("chromium", "Uncaught " + e.Message);
				return "null";
			}
			finally { WebViews.Record(rec); }
		}

		/// <summary>A finger on an element: its click handlers run; unless one prevents it, a link navigates.</summary>
		internal void Click(IElement e)
		{
			if (e == null) return;
			string outcome = "default";
			// Only the element's own onclick and click listeners run. The event does not bubble to
			// ancestors as a browser click does, and stopPropagation has no effect. An enclosing
			// link or form is still found below with Closest.
			try { outcome = Js.Invoke("__click", IndexOf(e)).ToString(); }
			catch (Exception ex) { Android.Util.Log.Warn("chromium", "Uncaught " + ex.Message); }
			if (outcome == "prevented") return;
			var form = e.Closest("form");
			if (form != null && (e is IHtmlButtonElement b && b.Type == "submit" || e is IHtmlInputElement i && i.Type == "submit"))
			{
				Submit(form);
				return;
			}
			var a = e.Closest("a[href]");
			if (a == null) return;
			var href = a.GetAttribute("href");
			if (href.StartsWith("javascript:", StringComparison.OrdinalIgnoreCase))
			{
				Eval(Uri.UnescapeDataString(href.Substring(11)), false);
				return;
			}
			// Browsers move location.hash to the fragment and fire hashchange. Here the URL and
			// the page stay unchanged and only a log line is written.
			if (href.StartsWith("#")) { Android.Util.Log.Debug("chromium", "scroll to " + href); return; }
			NavigateFromPage(Resolve(href));
		}

		/// <summary>A form is sent with its named fields' values (urlencoded): POST, or GET with them as the query.</summary>
		void Submit(IElement form)
		{
			// Browsers leave disabled controls out of a submission and add the name and value of
			// the button that submitted the form. Neither happens here. The form's enctype is also
			// ignored, so every form is sent urlencoded, even one marked multipart/form-data.
			var fields = form.QuerySelectorAll("input[name], textarea[name], select[name]")
				.Where(f => !(f is IHtmlInputElement i && (i.Type == "submit" || (i.Type == "checkbox" || i.Type == "radio") && !i.IsChecked)))
				.Select(f => new KeyValuePair<string, string>(f.GetAttribute("name"), (f as IHtmlInputElement)?.Value ?? (f as IHtmlTextAreaElement)?.Value ?? (f as IHtmlSelectElement)?.Value ?? ""))
				.ToList();
			var action = Resolve(form.GetAttribute("action"));
			if (!string.Equals(form.GetAttribute("method"), "post", StringComparison.OrdinalIgnoreCase))
			{
				// For GET, any query already in the action is cut off at the first '?' and
				// replaced with the fields. With no fields, the URL still ends in a bare '?'.
				NavigateFromPage(action.Split('?')[0] + "?" + new FormUrlEncodedContent(fields).ReadAsStringAsync().Result);
				return;
			}
			NavigateFromPage(action, new FormUrlEncodedContent(fields));
		}

		/// <summary>The page asks to go to a URL (link or location): Navigating first; a cancelled one goes nowhere.</summary>
		internal void NavigateFromPage(string url, HttpContent form = null)
		{
			if (!SendNavigating(url, new UrlWebViewSource { Url = url })) return;
			if (Uri.TryCreate(url, UriKind.Absolute, out var u) && !(u.IsFile || u.Scheme == "http" || u.Scheme == "https"))
			{
				// Another scheme (mailto:, tel:, hybrid:...) that nobody cancelled: Android hands it to the system.
				Phone.RecordOpenedUri(url);
				return;
			}
			Loading = true;
			int gen = ++_generation;
			MainLoop.Current.Post(async () =>
			{
				try { await LoadUrl(url, gen, false, form); } catch (Exception e) { MainLoop.Current.Report(e); }
			});
		}
	}
}
