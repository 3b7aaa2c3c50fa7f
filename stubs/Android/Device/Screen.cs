// Device stand-in: what the headless phone's screen shows, as text, and where a finger can land.
// The visible page's element tree is walked the way renderers would draw it; each shown element
// becomes a ScreenNode (kind, text, name) that the dump prints and the touch commands look up.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using Xamarin.Forms;
using Xamarin.Forms.Internals;

namespace Midafen.Device
{
	/// <summary>One element as shown on the screen.</summary>
	public sealed class ScreenNode
	{
		public string Kind { get; internal set; }
		public string Text { get; internal set; }
		public string Name { get; internal set; }
		public int Depth { get; internal set; }
		public object Element { get; internal set; }
		public bool Tappable { get; internal set; }
		public string Flags { get; internal set; }
		// list items
		internal ListView List;
		internal int Group = -1, Index = -1;
		internal Cell Cell;
		// web links
		internal WebView Web;
		internal int LinkIndex = -1;
		internal string Href;

		public override string ToString()
		{
			var sb = new StringBuilder();
			sb.Append(' ', Depth * 2).Append('[').Append(Kind).Append(']');
			if (!string.IsNullOrEmpty(Text)) sb.Append(' ').Append(Text);
			if (!string.IsNullOrEmpty(Flags)) sb.Append(' ').Append(Flags);
			if (!string.IsNullOrEmpty(Name)) sb.Append(" #").Append(Name);
			return sb.ToString();
		}
	}

	static class ViewTree
	{
		public const int MaxListItems = 200;

		static readonly ConditionalWeakTable<Type, PropertyInfo[]> s_hostProps = new ConditionalWeakTable<Type, PropertyInfo[]>();
		static readonly FieldInfo s_nameScopeValues = typeof(NameScope).GetField("_values", BindingFlags.Instance | BindingFlags.NonPublic);

		// ---------- names ----------
		public static string NameOf(Element e)
		{
			if (e == null) return null;
			if (!string.IsNullOrEmpty(e.AutomationId)) return e.AutomationId;
			if (!string.IsNullOrEmpty(e.StyleId)) return e.StyleId;
			for (Element p = e; p != null; p = p.Parent)
			{
				if (NameScope.GetNameScope(p) is NameScope ns && s_nameScopeValues?.GetValue(ns) is Dictionary<object, string> values
					&& values.TryGetValue(e, out var n)) return n;
			}
			return null;
		}

		// ---------- structure ----------
		/// <summary>Properties of app-defined views that hold a page or view (e.g. a page host), not in the logical tree.</summary>
		static PropertyInfo[] HostProps(Type t) => s_hostProps.GetValue(t, type =>
			type.Assembly == typeof(View).Assembly ? Array.Empty<PropertyInfo>() :
			type.GetProperties(BindingFlags.Instance | BindingFlags.Public)
				.Where(p => p.GetIndexParameters().Length == 0 && p.CanRead && (typeof(Page).IsAssignableFrom(p.PropertyType) || typeof(View).IsAssignableFrom(p.PropertyType))
					&& p.DeclaringType.Assembly != typeof(View).Assembly)
				.ToArray());

		/// <summary>Children as the renderers would show them (logical children, plus app-defined hosted views).</summary>
		public static IEnumerable<Element> Children(Element e)
		{
			IEnumerable<Element> kids = e.LogicalChildren;
			if (e is Grid)
				kids = kids.OrderBy(k => k is BindableObject b ? Grid.GetRow(b) : 0).ThenBy(k => k is BindableObject b ? Grid.GetColumn(b) : 0);
			var list = kids.ToList();
			foreach (var p in HostProps(e.GetType()))
			{
				object v;
				try { v = p.GetValue(e); } catch { continue; }
				if (v is Element el && !list.Contains(el)) list.Add(el);
			}
			return list;
		}

		public static IEnumerable<Page> HostedPages(Page page)
		{
			var found = new List<Page>();
			void Walk(Element e, int depth)
			{
				if (depth > 60) return;
				foreach (var c in Children(e))
				{
					if (c is Page p) { found.Add(p); continue; }
					Walk(c, depth + 1);
				}
			}
			Walk(page, 0);
			return found;
		}

		/// <summary>What a renderer does when created: the element is platform-enabled; web views get their "browser".</summary>
		public static void EnablePlatform(Page page)
		{
			void Walk(Element e, int depth)
			{
				if (depth > 80) return;
				if (e is VisualElement ve) Renderer(ve);
				if (e is Page && e != page) return; // hosted pages are enabled on their own
				foreach (var c in Children(e)) Walk(c, depth + 1);
			}
			Walk(page, 0);
		}

		static readonly ConditionalWeakTable<VisualElement, object> s_rendered = new ConditionalWeakTable<VisualElement, object>();

		/// <summary>The element gets its "renderer": platform-enabled, focus requests answered, web views loaded.</summary>
		internal static void Renderer(VisualElement ve)
		{
			if (!ve.IsPlatformEnabled) ve.IsPlatformEnabled = true;
			if (s_rendered.TryGetValue(ve, out _)) return;
			s_rendered.Add(ve, null);
			if (ve is WebView wv) WebViews.Attach(wv);
			// Only entries, editors and search bars answer focus requests here, and always with
			// success. On Android every visual element's renderer answers FocusChangeRequested, so
			// Focus() on any other view gets no answer in this stub and returns false.
			if (ve is InputView || ve is SearchBar)
				ve.FocusChangeRequested += (s, a) => { SetFocused(ve, a.Focus); a.Result = true; };
		}

		internal static void SetFocused(VisualElement ve, bool focused)
		{
			if (ve.IsFocused != focused) ((IVisualElementController)ve).SetValueFromRenderer(VisualElement.IsFocusedPropertyKey, focused);
		}

		// ---------- the screen ----------
		public static List<ScreenNode> Build()
		{
			var nodes = new List<ScreenNode>();
			var app = Application.Current;
			if (app == null) { nodes.Add(new ScreenNode { Kind = "no app", Text = "(nothing loaded)" }); return nodes; }
			if (!FormsPlatform.AppVisible)
			{
				nodes.Add(new ScreenNode { Kind = "home", Text = "(the app is not in the foreground)" });
				return nodes;
			}
			var root = FormsPlatform.RootPage;
			if (root == null) { nodes.Add(new ScreenNode { Kind = "blank", Text = "(no main page)" }); return nodes; }
			int modals = app.NavigationProxy?.ModalStack?.Count ?? 0;
			if (modals > 0) nodes.Add(new ScreenNode { Kind = "modal", Text = modals.ToString() });
			AddPage(root, 0, nodes, null);
			foreach (var d in FormsPlatform.Dialogs)
			{
				nodes.Add(new ScreenNode { Kind = "dialog", Text = Quote(d.Title) + (string.IsNullOrEmpty(d.Message) ? "" : " " + Quote(d.Message)), Element = d });
				var buttons = new List<string>();
				if (d.Kind == "actionsheet") { if (d.Destruction != null) buttons.Add(d.Destruction); buttons.AddRange(d.Buttons); if (d.Cancel != null) buttons.Add(d.Cancel); }
				else { if (d.Accept != null) buttons.Add(d.Accept); if (d.Cancel != null) buttons.Add(d.Cancel); }
				foreach (var b in buttons) nodes.Add(new ScreenNode { Kind = "dialog button", Text = b, Depth = 1, Element = d, Tappable = true });
			}
			return nodes;
		}

		public static string Render(List<ScreenNode> nodes) => string.Join("\n", nodes.Select(n => n.ToString()));

		static string Quote(string s) => string.IsNullOrEmpty(s) ? "" : "\"" + OneLine(s) + "\"";

		internal static string OneLine(string s)
		{
			if (s == null) return null;
			var sb = new StringBuilder(s.Length);
			bool space = false;
			foreach (var ch in s)
			{
				if (char.IsWhiteSpace(ch)) { space = true; continue; }
				if (space && sb.Length > 0) sb.Append(' ');
				space = false;
				sb.Append(ch);
			}
			return sb.ToString();
		}

		static void AddPage(Page page, int depth, List<ScreenNode> nodes, NavigationPage nav)
		{
			if (page == null) return;
			switch (page)
			{
				case NavigationPage np:
					{
						var cur = np.CurrentPage;
						bool bar = cur == null || NavigationPage.GetHasNavigationBar(cur);
						if (bar)
						{
							if (np.StackDepth > 1 && NavigationPage.GetHasBackButton(cur))
								nodes.Add(new ScreenNode { Kind = "nav back", Depth = depth, Element = np, Tappable = true, Text = NavigationPage.GetBackButtonTitle(np.Navigation.NavigationStack.ElementAtOrDefault(np.StackDepth - 2)) ?? "<-" });
							var tv = NavigationPage.GetTitleView(cur);
							if (tv != null) AddView(tv, depth, nodes);
							else if (!string.IsNullOrEmpty(cur?.Title)) nodes.Add(new ScreenNode { Kind = "title", Text = OneLine(cur.Title), Depth = depth, Element = cur });
							AddToolbar(cur, depth, nodes);
						}
						AddPage(cur, depth, nodes, np);
						return;
					}
				case FlyoutPage fp:
					if (fp.IsPresented) { nodes.Add(new ScreenNode { Kind = "flyout", Depth = depth, Element = fp }); AddPage(fp.Flyout, depth + 1, nodes, null); }
					AddPage(fp.Detail, depth, nodes, null);
					return;
				case TabbedPage tp:
					foreach (var child in tp.Children)
						nodes.Add(new ScreenNode { Kind = child == tp.CurrentPage ? "tab*" : "tab", Text = OneLine(child.Title), Depth = depth, Element = child, Tappable = true });
					AddPage(tp.CurrentPage, depth, nodes, null);
					return;
				case CarouselPage cp:
					nodes.Add(new ScreenNode { Kind = "carousel", Text = $"{cp.Children.IndexOf(cp.CurrentPage) + 1}/{cp.Children.Count}", Depth = depth, Element = page, Name = NameOf(page) });
					AddPage(cp.CurrentPage, depth, nodes, null);
					return;
				case IPageContainer<Page> pc:
					nodes.Add(new ScreenNode { Kind = "page", Text = page.GetType().Name + (string.IsNullOrEmpty(page.Title) ? "" : " " + Quote(page.Title)), Depth = depth, Element = page, Name = NameOf(page) });
					AddPage(pc.CurrentPage, depth, nodes, null);
					return;
			}
			nodes.Add(new ScreenNode { Kind = "page", Text = page.GetType().Name + (nav == null && !string.IsNullOrEmpty(page.Title) ? " " + Quote(page.Title) : ""), Depth = depth, Element = page, Name = NameOf(page), Flags = page.IsBusy ? "(busy)" : null });
			if (nav == null) AddToolbar(page, depth, nodes);
			AddChildren(page, depth + 1, nodes);
		}

		/// <summary>Children in drawing order, less those a later opaque sibling covers or that are moved out of the parent.</summary>
		static void AddChildren(Element parent, int depth, List<ScreenNode> nodes)
		{
			var kids = Children(parent).ToList();
			var hidden = new HashSet<Element>();
			var pv = parent as VisualElement;
			for (int i = 0; i < kids.Count; i++)
			{
				if (!(kids[i] is VisualElement a) || !Shown(a)) continue;
				var ra = Rect(a);
				if (ra.Width <= 0 || ra.Height <= 0) continue;
				if (pv != null && pv.Width > 0 && pv.Height > 0 && !ra.IntersectsWith(new Rectangle(0, 0, pv.Width, pv.Height))) { hidden.Add(a); continue; }
				for (int j = i + 1; j < kids.Count; j++)
				{
					// A sibling hides an element only when its rectangle contains the element's
					// whole rectangle. Partly covered elements are still listed, whereas the phone
					// would draw part of them under the sibling.
					if (kids[j] is VisualElement b && Shown(b) && Opaque(b) && Rect(b).Contains(ra)) { hidden.Add(a); break; }
				}
			}
			foreach (var c in kids) if (!hidden.Contains(c)) AddElement(c, depth, nodes);
		}

		static bool Shown(VisualElement v) => v.IsVisible && v.Opacity > 0;
		static Rectangle Rect(VisualElement v) => new Rectangle(v.X + v.TranslationX, v.Y + v.TranslationY, v.Width, v.Height);

		/// <summary>Draws over what is below it: a solid background, a hosted page, or a web view.</summary>
		static bool Opaque(VisualElement v)
		{
			if (v.Opacity < 0.9) return false;
			if (!v.BackgroundColor.IsDefault && v.BackgroundColor.A >= 0.9) return true;
			if (v is WebView) return true;
			return !(v is Layout) && HostProps(v.GetType()).Any(p => typeof(Page).IsAssignableFrom(p.PropertyType) && p.GetValue(v) != null);
		}

		static void AddToolbar(Page page, int depth, List<ScreenNode> nodes)
		{
			if (page == null) return;
			foreach (var ti in page.ToolbarItems)
			{
				if (!ti.IsEnabled && string.IsNullOrEmpty(ti.Text) && ti.IconImageSource == null) continue;
				var text = !string.IsNullOrEmpty(ti.Text) ? OneLine(ti.Text) : ImageName(ti.IconImageSource);
				nodes.Add(new ScreenNode { Kind = ti.Order == ToolbarItemOrder.Secondary ? "menu" : "toolbar", Text = text, Depth = depth, Element = ti, Name = NameOf(ti), Tappable = true, Flags = ti.IsEnabled ? null : "(disabled)" });
			}
		}

		static void AddElement(Element e, int depth, List<ScreenNode> nodes)
		{
			if (e is Page p) { AddPage(p, depth, nodes, null); return; }
			if (e is View v) AddView(v, depth, nodes);
		}

		internal static bool HasTap(View v) => v.GestureRecognizers.Any(g => g is TapGestureRecognizer);

		internal static string ImageName(ImageSource src)
		{
			switch (src)
			{
				case null: return null;
				case FileImageSource f: return f.File;
				case UriImageSource u: return u.Uri?.ToString();
				case FontImageSource fi: return "glyph " + fi.Glyph;
				case StreamImageSource _: return "(stream image)";
				default: return src.GetType().Name;
			}
		}

		static void AddView(View v, int depth, List<ScreenNode> nodes)
		{
			if (v == null || !v.IsVisible || v.Opacity <= 0) return;
			string name = NameOf(v);
			bool tap = HasTap(v);
			string disabled = v.IsEnabled ? null : "(disabled)";
			ScreenNode N(string kind, string text, bool tappable = false, string flags = null)
			{
				var n = new ScreenNode { Kind = kind, Text = text, Name = name, Depth = depth, Element = v, Tappable = tappable || tap, Flags = Join(flags, disabled, tap && !tappable ? "(tap)" : null) };
				nodes.Add(n);
				return n;
			}
			switch (v)
			{
				case Label l:
					{
						var text = l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text;
						if (string.IsNullOrWhiteSpace(text) && !tap && name == null) return;
						N("label", OneLine(text));
						return;
					}
				case Button b: N("button", OneLine(b.Text) is string bt && bt.Length > 0 ? bt : ImageName(b.ImageSource), true); return;
				case ImageButton ib: N("imagebutton", ImageName(ib.Source), true); return;
				case Entry en:
					{
						var text = string.IsNullOrEmpty(en.Text) ? null : (en.IsPassword ? new string('•', en.Text.Length) : en.Text);
						N(en.IsPassword ? "password" : "entry", text == null ? "" : "\"" + text + "\"", false, string.IsNullOrEmpty(en.Placeholder) ? null : "(placeholder: " + en.Placeholder + ")");
						return;
					}
				case Editor ed:
					N("editor", string.IsNullOrEmpty(ed.Text) ? "" : "\"" + OneLine(ed.Text) + "\"", false, string.IsNullOrEmpty(ed.Placeholder) ? null : "(placeholder: " + ed.Placeholder + ")");
					return;
				case SearchBar sb: N("search", string.IsNullOrEmpty(sb.Text) ? "" : "\"" + sb.Text + "\"", false, string.IsNullOrEmpty(sb.Placeholder) ? null : "(placeholder: " + sb.Placeholder + ")"); return;
				case Image im: { var f = ImageName(im.Source); if (f == null && !tap && name == null) return; N("image", f); return; }
				case ProgressBar pb: N("progress", pb.Progress.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture)); return;
				case ActivityIndicator ai: if (ai.IsRunning) N("busy", null); return;
				case Switch sw: N("switch", sw.IsToggled ? "on" : "off", true); return;
				case CheckBox cb: N("checkbox", cb.IsChecked ? "on" : "off", true); return;
				case Slider sl: N("slider", $"{sl.Value:0.##}/{sl.Maximum:0.##}"); return;
				case Stepper st: N("stepper", $"{st.Value:0.##}"); return;
				// The selected item is shown through its ToString(). A real Picker displays it
				// through ItemDisplayBinding when one is set, so items with a display binding read
				// differently here.
				case Picker pk: N("picker", pk.SelectedItem?.ToString() ?? pk.Title ?? ""); return;
				case DatePicker dp: N("date", dp.Date.ToString(dp.Format ?? "d")); return;
				// The Format property is ignored and the raw TimeSpan is printed (14:30 shows as
				// 14:30:00). The Android TimePicker shows the time formatted by Format, which
				// defaults to "t".
				case TimePicker tpk: N("time", tpk.Time.ToString()); return;
				case BoxView _: if (tap || name != null) N("box", null); return;
				case WebView wv: WebViews.AddNodes(wv, N("web", null), depth, nodes); return;
				case ListView lv: AddList(lv, depth, nodes, N("list", null, false, lv.IsRefreshing ? "(refreshing)" : null)); return;
				case TableView tv: AddTable(tv, depth, nodes, N("table", null)); return;
				case RefreshView rv:
					N("refresh", null, false, rv.IsRefreshing ? "(refreshing)" : null);
					foreach (var c in Children(v)) AddElement(c, depth + 1, nodes);
					return;
				case Layout _:
					if (tap || name != null || v.GetType().Assembly != typeof(View).Assembly)
					{
						N(tap ? "tap area" : "view", v.GetType().Assembly != typeof(View).Assembly ? v.GetType().Name : null);
						depth++;
					}
					AddChildren(v, depth, nodes);
					return;
				default:
					N(v.GetType().Name, null);
					foreach (var c in Children(v)) AddElement(c, depth + 1, nodes);
					return;
			}
		}

		static string Join(params string[] parts) { var s = string.Join(" ", parts.Where(p => !string.IsNullOrEmpty(p))); return s.Length == 0 ? null : s; }

		/// <summary>A cell as one line: its texts joined with " | ".</summary>
		internal static string CellText(Cell c)
		{
			switch (c)
			{
				case null: return "";
				case ImageCell ic: return Join3(ic.Text, ic.Detail, ImageName(ic.ImageSource));
				case TextCell tc: return Join3(tc.Text, tc.Detail, null);
				case SwitchCell sc: return Join3(sc.Text, sc.On ? "on" : "off", null);
				case EntryCell ec: return Join3(ec.Label, ec.Text ?? ec.Placeholder, null);
				case ViewCell vc:
					{
						var parts = new List<string>();
						void Walk(Element e)
						{
							if (e is VisualElement ve && (!ve.IsVisible || ve.Opacity <= 0)) return;
							switch (e)
							{
								case Label l: var t = l.FormattedText != null ? string.Concat(l.FormattedText.Spans.Select(s => s.Text)) : l.Text; if (!string.IsNullOrWhiteSpace(t)) parts.Add(OneLine(t)); return;
								case Button b: if (!string.IsNullOrWhiteSpace(b.Text)) parts.Add("[" + OneLine(b.Text) + "]"); return;
								case Image im: var f = ImageName(im.Source); if (f != null) parts.Add("[image " + f + "]"); return;
								case ImageButton ib: var g = ImageName(ib.Source); if (g != null) parts.Add("[imagebutton " + g + "]"); return;
								case ProgressBar pb: parts.Add("[progress " + pb.Progress.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) + "]"); return;
								case Switch sw: parts.Add("[switch " + (sw.IsToggled ? "on" : "off") + "]"); return;
								case ActivityIndicator ai: if (ai.IsRunning) parts.Add("[busy]"); return;
								case Entry en: parts.Add("[entry " + (en.Text ?? en.Placeholder) + "]"); return;
							}
							foreach (var ch in Children(e)) Walk(ch);
						}
						if (vc.View != null) Walk(vc.View);
						return string.Join(" | ", parts);
					}
				default: return c.GetType().Name;
			}
		}

		static string Join3(string a, string b, string img)
		{
			var parts = new[] { OneLine(a), OneLine(b), img == null ? null : "[image " + img + "]" }.Where(s => !string.IsNullOrEmpty(s));
			return string.Join(" | ", parts);
		}

		static void EnableCell(Cell c)
		{
			if (c is ViewCell vc && vc.View != null)
			{
				void Walk(Element e) { if (e is VisualElement ve) Renderer(ve); foreach (var ch in Children(e)) Walk(ch); }
				Walk(vc.View);
			}
		}

		static void AddList(ListView lv, int depth, List<ScreenNode> nodes, ScreenNode listNode)
		{
			var ctrl = (IListViewController)lv;
			if (ctrl.HeaderElement is View hv) AddView(hv, depth + 1, nodes);
			else if (ctrl.HeaderElement is Element he) AddElement(he, depth + 1, nodes);
			ITemplatedItemsList<Cell> items = ((ITemplatedItemsView<Cell>)lv).TemplatedItems;
			int shown = 0;
			try
			{
				if (lv.IsGroupingEnabled)
				{
					for (int g = 0; g < items.Count && shown < MaxListItems; g++)
					{
						var group = items.GetGroup(g);
						var header = group.HeaderContent;
						string title = header != null ? CellText(header) : null;
						if (string.IsNullOrEmpty(title)) title = group.Name ?? group.BindingContext?.ToString();
						nodes.Add(new ScreenNode { Kind = "group", Text = title, Depth = depth + 1, Element = header, List = lv, Group = g, Index = -1 });
						for (int i = 0; i < group.Count && shown < MaxListItems; i++, shown++)
						{
							var cell = group[i];
							EnableCell(cell);
							nodes.Add(ItemNode(lv, cell, g, i, depth + 2));
						}
					}
				}
				else
				{
					// A phone's ListView creates cells only for the rows in view. Here every item
					// up to MaxListItems gets a cell that is enabled and listed, whether or not it
					// would fit on screen.
					for (int i = 0; i < items.Count && shown < MaxListItems; i++, shown++)
					{
						var cell = items[i];
						EnableCell(cell);
						nodes.Add(ItemNode(lv, cell, 0, i, depth + 1));
					}
				}
			}
			catch (Exception e) { nodes.Add(new ScreenNode { Kind = "list error", Text = e.Message, Depth = depth + 1 }); }
			int total = items.Count;
			// The "more" line is added only for flat lists. A grouped list that reaches
			// MaxListItems just stops, with no count of the items left out.
			if (shown < total && !lv.IsGroupingEnabled) nodes.Add(new ScreenNode { Kind = "more", Text = (total - shown) + " more items", Depth = depth + 1 });
			if (ctrl.FooterElement is View fv) AddView(fv, depth + 1, nodes);
		}

		static ScreenNode ItemNode(ListView lv, Cell cell, int group, int index, int depth)
		{
			var flags = new List<string>();
			if (lv.SelectedItem != null && Equals(lv.SelectedItem, cell.BindingContext)) flags.Add("(selected)");
			if (cell.HasContextActions) flags.Add("(actions: " + string.Join(", ", cell.ContextActions.Select(m => m.Text)) + ")");
			if (!cell.IsEnabled) flags.Add("(disabled)");
			return new ScreenNode
			{
				Kind = "item", Text = CellText(cell), Depth = depth, Element = cell, Name = NameOf(cell) ?? (cell is ViewCell vc ? NameOf(vc.View) : null),
				Tappable = true, List = lv, Group = group, Index = index, Cell = cell, Flags = flags.Count == 0 ? null : string.Join(" ", flags),
			};
		}

		static void AddTable(TableView tv, int depth, List<ScreenNode> nodes, ScreenNode tableNode)
		{
			if (tv.Root == null) return;
			foreach (var section in tv.Root)
			{
				nodes.Add(new ScreenNode { Kind = "section", Text = OneLine(section.Title), Depth = depth + 1, Element = section });
				foreach (var cell in section)
				{
					EnableCell(cell);
					nodes.Add(new ScreenNode { Kind = "cell", Text = CellText(cell), Depth = depth + 2, Element = cell, Cell = cell, Tappable = true, Name = NameOf(cell) });
				}
			}
		}
	}
}
