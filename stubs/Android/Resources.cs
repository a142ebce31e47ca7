// Plain stand-in for the Android framework (Mono.Android): resources, so the app compiles and runs
// on machines without Android. Android.Resource holds the framework ids the app names;
// Android.Content.Res.Resources answers from the app's Resources/values/*.xml by the ids of the
// generated Jalvotec.Droid.Resource class; LayoutInflater and MenuInflater read Resources/layout and
// Resources/menu XML files and build the views by tag name (see Inflater).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Xml.Linq;
using Android.App;
using Android.Content;
using Android.Graphics;
using Android.Graphics.Drawables;
using Android.Util;
using Android.Views;
using Android.Widget;

namespace Android
{
	// Framework resource ids the app (and this stand-in) name.
	public static class Resource
	{
		public static class Attribute
		{
			public const int StateFocused = 16842908;
			public const int StateEnabled = 16842910;
			public const int StateChecked = 16842912;
			public const int StateSelected = 16842913;
			public const int StatePressed = 16842919;
		}

		public static class Color
		{
			public const int White = 17170443;
			public const int Black = 17170444;
			public const int Transparent = 17170445;
		}

		public static class Id
		{
			public const int Content = 16908290;
			public const int Empty = 16908292;
			public const int List = 16908298;
			public const int Message = 16908299;
			public const int Text1 = 16908308;
			public const int Title = 16908310;
			public const int Button1 = 16908313;
			public const int Button2 = 16908314;
			public const int Button3 = 16908315;
			public const int SelectAll = 16908319;
			public const int Cut = 16908320;
			public const int Copy = 16908321;
			public const int Paste = 16908322;
			public const int Home = 16908332;
			// Not public on Android; found there by name through GetIdentifier.
			internal const int ActionBarContainer = 0x0102f001;
			internal const int ActionBarTitle = 0x0102f002;
			internal const int SearchSrcText = 0x0102f003;
		}

		public static class Layout
		{
			public const int SimpleListItem1 = 17367043;
			public const int SimpleListItemChecked = 17367045;
			public const int SimpleSpinnerItem = 17367048;
			public const int SimpleSpinnerDropDownItem = 17367049;
			public const int SimpleListItemSingleChoice = 17367055;
			public const int SimpleListItemMultipleChoice = 17367056;
		}
	}
}

namespace Android.Content.Res
{
	public class AssetManager : Java.Lang.Object
	{
		internal AssetManager() { }

		// Opens a file under the folder given to AndroidHost.RegisterAssets.
		public Stream Open(string fileName)
		{
			var path = AndroidHost.AssetPath(fileName);
			if (path == null || !File.Exists(path)) throw new Java.IO.FileNotFoundException(fileName);
			return File.OpenRead(path);
		}

		public string[] List(string path)
		{
			var dir = AndroidHost.AssetPath(path);
			return dir != null && Directory.Exists(dir) ? Directory.GetFileSystemEntries(dir).Select(Path.GetFileName).ToArray() : new string[0];
		}
	}

	public class Resources : Java.Lang.Object
	{
		public class NotFoundException : Java.Lang.Exception
		{
			public NotFoundException(string message) : base(message) { }
		}

		internal Resources() { }

		static ResourceTable T => AndroidHost.Table;

		public DisplayMetrics DisplayMetrics => AndroidHost.DisplayMetrics;

		public string GetString(int id) => T.GetValue("string", id);
		/// <summary>
		/// String values are read through XElement.Value, which flattens any styling markup to
		/// plain text, so this returns no spans, unlike Android's getText, which keeps them.
		/// </summary>
		public Java.Lang.ICharSequence GetText(int id) => new Java.Lang.String(GetString(id));
		public string[] GetStringArray(int id) => T.GetArray(id);
		public Color GetColor(int id) => T.GetColor(id);
		public float GetDimension(int id) => T.Pixels(T.GetValue("dimen", id));
		/// <summary>
		/// Math.Round rounds halves to even, so a 2.5-pixel dimension gives 2 where Android gives
		/// 3, and a small nonzero size such as 0.4 gives 0 where Android gives at least 1 pixel (or
		/// -1 for a negative size).
		/// </summary>
		public int GetDimensionPixelSize(int id) => (int)Math.Round(GetDimension(id));
		public int GetInteger(int id) => int.Parse(T.GetValue("integer", id), CultureInfo.InvariantCulture);
		public bool GetBoolean(int id) => T.GetValue("bool", id) == "true";
		public Drawable GetDrawable(int id) => T.GetDrawable(id);
		public string GetResourceEntryName(int id) => T.NameOf(id)?.Value ?? throw new NotFoundException("Unable to find resource ID #0x" + id.ToString("x"));
		public int GetIdentifier(string name, string defType, string defPackage) => T.GetIdentifier(name, defType, defPackage);
	}
}

namespace Android.Views
{
	// The attributes of one XML element: android:* by local name, others by prefix:name.
	internal sealed class AttributeSet : Java.Lang.Object, IAttributeSet
	{
		const string AndroidNs = "http://schemas.android.com/apk/res/android";
		readonly List<KeyValuePair<string, string>> _all = new List<KeyValuePair<string, string>>();
		readonly Dictionary<string, string> _android = new Dictionary<string, string>();

		public AttributeSet(XElement element)
		{
			foreach (var a in element.Attributes())
			{
				if (a.IsNamespaceDeclaration) continue;
				var ns = a.Name.NamespaceName;
				var key = ns == AndroidNs ? a.Name.LocalName : ns.Length == 0 ? a.Name.LocalName : "app:" + a.Name.LocalName;
				_all.Add(new KeyValuePair<string, string>(key, a.Value));
				if (ns == AndroidNs) _android[a.Name.LocalName] = a.Value;
			}
		}

		public string Get(string androidName) => _android.TryGetValue(androidName, out var v) ? v : null;
		public string GetAny(string name) => _all.Where(kv => kv.Key == name).Select(kv => kv.Value).FirstOrDefault();
		public void Set(string androidName, string value) => _android[androidName] = value;

		public int AttributeCount => _all.Count;
		public string GetAttributeName(int index) => _all[index].Key;
		public string GetAttributeValue(int index) => _all[index].Value;
		public string GetAttributeValue(string namespaceUri, string name) => namespaceUri == AndroidNs ? Get(name) : GetAny(name) ?? GetAny("app:" + name);

		public static int LayoutSize(string value)
		{
			if (value == null || value == "wrap_content") return ViewGroup.LayoutParams.WrapContent;
			if (value == "match_parent" || value == "fill_parent") return ViewGroup.LayoutParams.MatchParent;
			return AndroidHost.Table.ResolvePixels(value);
		}

		public static GravityFlags Gravity(string value)
		{
			GravityFlags g = 0;
			foreach (var part in value.Split('|'))
				switch (part.Trim())
				{
					case "center": g |= GravityFlags.Center; break;
					case "center_horizontal": g |= GravityFlags.CenterHorizontal; break;
					case "center_vertical": g |= GravityFlags.CenterVertical; break;
					case "left": case "start": g |= GravityFlags.Left; break;
					case "right": case "end": g |= GravityFlags.Right; break;
					case "top": g |= GravityFlags.Top; break;
					case "bottom": g |= GravityFlags.Bottom; break;
					case "fill": g |= GravityFlags.Fill; break;
				}
			return g;
		}

		public static Android.Text.InputTypes InputType(string value)
		{
			Android.Text.InputTypes t = 0;
			foreach (var part in value.Split('|'))
				switch (part.Trim())
				{
					case "text": t |= Android.Text.InputTypes.ClassText; break;
					case "number": t |= Android.Text.InputTypes.ClassNumber; break;
					case "phone": t |= Android.Text.InputTypes.ClassPhone; break;
					case "textPassword": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationPassword; break;
					case "textVisiblePassword": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationVisiblePassword; break;
					case "textEmailAddress": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationEmailAddress; break;
					case "textUri": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextVariationUri; break;
					case "textMultiLine": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagMultiLine; break;
					case "textCapSentences": t |= Android.Text.InputTypes.ClassText | Android.Text.InputTypes.TextFlagCapSentences; break;
				}
			return t;
		}

		public static Android.Views.InputMethods.ImeAction Ime(string value)
		{
			switch (value.Split('|')[0].Trim())
			{
				case "actionDone": return Android.Views.InputMethods.ImeAction.Done;
				case "actionGo": return Android.Views.InputMethods.ImeAction.Go;
				case "actionSearch": return Android.Views.InputMethods.ImeAction.Search;
				case "actionSend": return Android.Views.InputMethods.ImeAction.Send;
				case "actionNext": return Android.Views.InputMethods.ImeAction.Next;
				case "actionNone": return Android.Views.InputMethods.ImeAction.None;
				default: return Android.Views.InputMethods.ImeAction.Unspecified;
			}
		}
	}

	// Builds views from layout XML and menu items from menu XML.
	internal static class Inflater
	{
		static readonly Dictionary<string, Type> TypeCache = new Dictionary<string, Type>();

		public static View Inflate(Context context, int resource, ViewGroup root, bool attachToRoot)
		{
			var element = AndroidHost.Table.LoadXml("layout", resource);
			if (element.Name.LocalName == "merge")
			{
				// Android raises an InflateException with this message; this stub throws
				// InvalidOperationException instead, so a catch block written for Android's type
				// will not see it.
				if (root == null || !attachToRoot) throw new InvalidOperationException("<merge /> can be used only with a valid ViewGroup root and attachToRoot=true");
				InflateChildren(context, element, root);
				return root;
			}
			var attrs = new AttributeSet(element);
			var view = CreateView(context, element, attrs);
			ViewGroup.LayoutParams lp = null;
			if (root != null)
			{
				lp = root.GenerateLayoutParams(attrs);
				if (!attachToRoot) view.LayoutParameters = lp;
			}
			if (view is ViewGroup group) InflateChildren(context, element, group);
			view.OnFinishInflate();
			if (root != null && attachToRoot) { root.AddView(view, lp); return root; }
			return view;
		}

		// Framework list-item layouts are made in code; app layouts are inflated.
		public static View InflateOrFramework(Context context, int resource, ViewGroup parent)
		{
			switch (resource)
			{
				// These views get only the id text1, without the padding, text appearance and
				// minimum height that the framework layouts set on Android.
				case Android.Resource.Layout.SimpleListItem1:
				case Android.Resource.Layout.SimpleSpinnerItem:
				case Android.Resource.Layout.SimpleSpinnerDropDownItem:
					return new TextView(context) { Id = Android.Resource.Id.Text1 };
				case Android.Resource.Layout.SimpleListItemChecked:
				case Android.Resource.Layout.SimpleListItemSingleChoice:
				case Android.Resource.Layout.SimpleListItemMultipleChoice:
					return new CheckedTextView(context) { Id = Android.Resource.Id.Text1 };
				default:
					return Inflate(context, resource, parent, false);
			}
		}

		static void InflateChildren(Context context, XElement parentElement, ViewGroup parent)
		{
			foreach (var element in parentElement.Elements())
			{
				var tag = element.Name.LocalName;
				// On Android a <requestFocus /> child makes its parent take focus once inflated;
				// here the parent is only made focusable.
				if (tag == "requestFocus") { parent.Focusable = true; continue; }
				if (tag == "include")
				{
					var layout = element.Attribute("layout")?.Value ?? throw new InvalidOperationException("<include /> needs a layout attribute");
					var id = AndroidHost.Table.Lookup("layout", layout.Substring(layout.IndexOf('/') + 1)) ?? throw new InvalidOperationException("No layout " + layout);
					var includeAttrs = new AttributeSet(element);
					var included = AndroidHost.Table.LoadXml("layout", id);
					if (included.Name.LocalName == "merge") { InflateChildren(context, included, parent); continue; }
					var innerAttrs = new AttributeSet(included);
					var v = CreateView(context, included, innerAttrs);
					if (v is ViewGroup g) InflateChildren(context, included, g);
					v.OnFinishInflate();
					if (includeAttrs.Get("id") != null) v.Id = AndroidHost.Table.ResolveId(includeAttrs.Get("id"));
					if (includeAttrs.Get("visibility") == "gone") v.Visibility = ViewStates.Gone;
					else if (includeAttrs.Get("visibility") == "invisible") v.Visibility = ViewStates.Invisible;
					var lp = parent.GenerateLayoutParams(includeAttrs.Get("layout_width") != null ? includeAttrs : innerAttrs);
					parent.AddView(v, lp);
					continue;
				}
				var attrs = new AttributeSet(element);
				var view = CreateView(context, element, attrs);
				var layoutParams = parent.GenerateLayoutParams(attrs);
				if (view is ViewGroup group) InflateChildren(context, element, group);
				view.OnFinishInflate();
				parent.AddView(view, layoutParams);
			}
		}

		static View CreateView(Context context, XElement element, AttributeSet attrs)
		{
			var tag = element.Name.LocalName;
			if (tag == "view") tag = element.Attribute("class")?.Value ?? "View";
			if (tag == "fragment")
			{
				AndroidHost.WriteLog("W", "Inflater", "<fragment> is not supported by the stand-in; an empty FrameLayout stands in its place");
				tag = "FrameLayout";
			}
			var type = FindViewType(tag) ?? throw new InvalidOperationException("Binary XML: error inflating class " + tag + " (no such view type in the loaded assemblies)");
			View view;
			// Android's inflater needs the (Context, IAttributeSet) constructor and fails without
			// it; here a view with only a (Context) constructor is also built, and gets the
			// attributes afterwards through ApplyAttributes.
			var withAttrs = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Context), typeof(IAttributeSet) }, null);
			if (withAttrs != null) view = (View)withAttrs.Invoke(new object[] { context, attrs });
			else
			{
				var plain = type.GetConstructor(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, new[] { typeof(Context) }, null)
					?? throw new InvalidOperationException("View type " + type.FullName + " has no (Context, IAttributeSet) or (Context) constructor");
				view = (View)plain.Invoke(new object[] { context });
				view.ApplyAttributes(attrs);
			}
			var id = attrs.Get("id");
			if (id != null && view.Id == View.NoId) view.Id = AndroidHost.Table.ResolveId(id);
			return view;
		}

		// Framework names (TextView) are looked up in this assembly; dotted names by full name in
		// every loaded assembly, ignoring case (jalvotec.droid.WebViewContainer) and a leading
		// "com."/"org."-style segment, and last by the class name alone.
		internal static Type FindViewType(string name)
		{
			lock (TypeCache)
			{
				if (TypeCache.TryGetValue(name, out var cached)) return cached;
				var found = Search(name);
				TypeCache[name] = found;
				return found;
			}
		}

		static Type Search(string name)
		{
			var own = typeof(View).Assembly;
			if (!name.Contains('.'))
			{
				foreach (var ns in new[] { "Android.Widget.", "Android.Views.", "Android.Webkit." })
				{
					var t = own.GetType(ns + name);
					if (t != null && typeof(View).IsAssignableFrom(t)) return t;
				}
				return null;
			}
			var views = AppDomain.CurrentDomain.GetAssemblies().Where(a => !a.IsDynamic)
				.SelectMany(a => { try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null).ToArray(); } })
				.Where(t => typeof(View).IsAssignableFrom(t) && !t.IsAbstract).ToList();
			var exact = views.FirstOrDefault(t => t.FullName == name) ?? views.FirstOrDefault(t => string.Equals(t.FullName, name, StringComparison.OrdinalIgnoreCase));
			if (exact != null) return exact;
			var shorter = name.Substring(name.IndexOf('.') + 1);
			exact = views.FirstOrDefault(t => string.Equals(t.FullName, shorter, StringComparison.OrdinalIgnoreCase));
			if (exact != null) return exact;
			var simple = name.Substring(name.LastIndexOf('.') + 1);
			var bySimple = views.Where(t => t.Name == simple).ToList();
			return bySimple.Count == 1 ? bySimple[0] : null;
		}

		public static void InflateMenu(Context context, int menuRes, IMenu menu)
		{
			var root = AndroidHost.Table.LoadXml("menu", menuRes);
			AddItems(context, root, menu, 0);
		}

		static void AddItems(Context context, XElement parent, IMenu menu, int groupId)
		{
			var table = AndroidHost.Table;
			foreach (var element in parent.Elements())
			{
				var attrs = new AttributeSet(element);
				if (element.Name.LocalName == "group")
				{
					// Only a group's id is passed on to its items; the checkableBehavior, visible,
					// enabled and menuCategory attributes of a <group>, which Android applies to
					// the group's items, are not read here.
					AddItems(context, element, menu, attrs.Get("id") != null ? table.ResolveId(attrs.Get("id")) : 0);
					continue;
				}
				if (element.Name.LocalName != "item") continue;
				var id = attrs.Get("id") != null ? table.ResolveId(attrs.Get("id")) : 0;
				var order = attrs.Get("orderInCategory") != null ? int.Parse(attrs.Get("orderInCategory"), CultureInfo.InvariantCulture) : 0;
				var item = menu.Add(groupId, id, order, attrs.Get("title") != null ? table.ResolveString(attrs.Get("title")) : "");
				var icon = attrs.Get("icon");
				if (icon != null && table.Reference(icon) is int iconId) item.SetIcon(iconId);
				if (attrs.Get("visible") == "false") item.SetVisible(false);
				if (attrs.Get("enabled") == "false") item.SetEnabled(false);
				if (attrs.Get("checkable") == "true") item.SetCheckable(true);
				if (attrs.Get("checked") == "true") item.SetChecked(true);
				var show = attrs.Get("showAsAction") ?? attrs.GetAny("app:showAsAction");
				if (show != null)
				{
					ShowAsAction s = 0;
					foreach (var part in show.Split('|'))
						s |= part == "always" ? ShowAsAction.Always : part == "ifRoom" ? ShowAsAction.IfRoom : part == "withText" ? ShowAsAction.WithText : part == "collapseActionView" ? ShowAsAction.CollapseActionView : 0;
					item.SetShowAsAction(s);
				}
				var actionView = attrs.Get("actionViewClass") ?? attrs.GetAny("app:actionViewClass");
				if (actionView != null)
				{
					var type = FindViewType(actionView.StartsWith("android.widget.") ? actionView.Substring("android.widget.".Length) : actionView);
					if (type != null) item.SetActionView((View)Activator.CreateInstance(type, context));
				}
			}
		}
	}
}

namespace Android.Content.Res
{
	// The resource ids (from the registered Resource class) and values (from Resources/values/*.xml),
	// and the layout and menu files, of the app.
	internal sealed class ResourceTable
	{
		static readonly Dictionary<string, string> KindOfClass = new Dictionary<string, string>
		{
			["Attribute"] = "attr", ["Dimension"] = "dimen", ["Boolean"] = "bool", ["Integer"] = "integer", ["Array"] = "array",
		};

		readonly Dictionary<int, KeyValuePair<string, string>> _byId = new Dictionary<int, KeyValuePair<string, string>>();
		readonly Dictionary<string, int> _byName = new Dictionary<string, int>();
		readonly Dictionary<string, int> _byNameIgnoreCase = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
		readonly Dictionary<string, string> _values = new Dictionary<string, string>();
		readonly Dictionary<string, string[]> _arrays = new Dictionary<string, string[]>();
		readonly Dictionary<string, XElement> _xmlCache = new Dictionary<string, XElement>();
		string _resDir;
		int _nextGenerated = 0x7f5f0000;

		static readonly Dictionary<string, int> Framework = new Dictionary<string, int>
		{
			["id/content"] = Android.Resource.Id.Content, ["id/home"] = Android.Resource.Id.Home, ["id/paste"] = Android.Resource.Id.Paste,
			["id/copy"] = Android.Resource.Id.Copy, ["id/cut"] = Android.Resource.Id.Cut, ["id/selectAll"] = Android.Resource.Id.SelectAll,
			["id/text1"] = Android.Resource.Id.Text1, ["id/list"] = Android.Resource.Id.List, ["id/empty"] = Android.Resource.Id.Empty,
			["id/message"] = Android.Resource.Id.Message, ["id/title"] = Android.Resource.Id.Title,
			["id/button1"] = Android.Resource.Id.Button1, ["id/button2"] = Android.Resource.Id.Button2, ["id/button3"] = Android.Resource.Id.Button3,
			["id/action_bar_container"] = Android.Resource.Id.ActionBarContainer, ["id/action_bar_title"] = Android.Resource.Id.ActionBarTitle,
			["id/search_src_text"] = Android.Resource.Id.SearchSrcText,
			["color/transparent"] = Android.Resource.Color.Transparent, ["color/white"] = Android.Resource.Color.White, ["color/black"] = Android.Resource.Color.Black,
			["layout/simple_list_item_1"] = Android.Resource.Layout.SimpleListItem1,
		};

		public void Register(string resourcesDir, Type resourceClass)
		{
			_resDir = resourcesDir;
			if (resourceClass != null)
				foreach (var nested in resourceClass.GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
				{
					var kind = KindOfClass.TryGetValue(nested.Name, out var k) ? k : nested.Name.ToLowerInvariant();
					foreach (var f in nested.GetFields(BindingFlags.Public | BindingFlags.Static))
						if (f.FieldType == typeof(int)) Add(kind, f.Name, (int)f.GetValue(null));
				}
			// Only the unqualified values folder is read; values-de, values-v21 and other
			// qualified folders, which Android picks by device configuration, are ignored.
			var values = resourcesDir == null ? null : Path.Combine(resourcesDir, "values");
			if (values != null && Directory.Exists(values))
				foreach (var file in Directory.GetFiles(values, "*.xml").OrderBy(f => f, StringComparer.Ordinal))
					LoadValues(XDocument.Load(file).Root);
		}

		void Add(string kind, string name, int id)
		{
			_byId[id] = new KeyValuePair<string, string>(kind, name);
			_byName[kind + "/" + name] = id;
			_byNameIgnoreCase[kind + "/" + name] = id;
		}

		void LoadValues(XElement root)
		{
			foreach (var e in root.Elements())
			{
				var name = e.Attribute("name")?.Value;
				if (name == null) continue;
				var kind = e.Name.LocalName;
				if (kind == "item") kind = e.Attribute("type")?.Value ?? "item";
				if (kind.EndsWith("-array") || kind == "array")
					_arrays[name] = e.Elements("item").Select(i => ResolveString(Unescape(i.Value))).ToArray();
				else if (kind != "style" && kind != "declare-styleable" && kind != "plurals")
					_values[kind + "/" + name] = kind == "string" ? Unescape(e.Value) : e.Value.Trim();
				if (Lookup(kind == "string-array" || kind == "integer-array" ? "array" : kind, name) == null && kind == "id") Add("id", name, _nextGenerated++);
			}
		}

		static string Unescape(string s)
		{
			s = s.Trim();
			if (s.Length >= 2 && s[0] == '"' && s[s.Length - 1] == '"') s = s.Substring(1, s.Length - 2);
			var sb = new System.Text.StringBuilder();
			for (var i = 0; i < s.Length; i++)
			{
				if (s[i] == '\\' && i + 1 < s.Length)
				{
					var c = s[++i];
					sb.Append(c == 'n' ? '\n' : c == 't' ? '\t' : c);
				}
				else sb.Append(s[i]);
			}
			return sb.ToString();
		}

		public int? Lookup(string kind, string name)
		{
			if (_byName.TryGetValue(kind + "/" + name, out var id)) return id;
			if (_byNameIgnoreCase.TryGetValue(kind + "/" + name, out id)) return id;
			return null;
		}

		public KeyValuePair<string, string>? NameOf(int id) => _byId.TryGetValue(id, out var n) ? n : (KeyValuePair<string, string>?)null;

		public string NameOfId(int id)
		{
			if (id == View.NoId || id == 0) return null;
			if (_byId.TryGetValue(id, out var n)) return n.Value;
			var fw = Framework.FirstOrDefault(kv => kv.Value == id);
			return fw.Key != null ? "android:" + fw.Key.Substring(fw.Key.IndexOf('/') + 1) : null;
		}

		// @+id/name or @id/name (or @android:id/name) to its id; unknown names get a new id.
		public int ResolveId(string reference)
		{
			if (reference.StartsWith("@android:") || reference.StartsWith("@+android:"))
			{
				var key = reference.Substring(reference.IndexOf(':') + 1);
				return Framework.TryGetValue(key, out var fw) ? fw : GenerateId("id", key.Substring(key.IndexOf('/') + 1));
			}
			var name = reference.Substring(reference.IndexOf('/') + 1);
			return Lookup("id", name) ?? GenerateId("id", name);
		}

		int GenerateId(string kind, string name)
		{
			var id = _nextGenerated++;
			Add(kind, name, id);
			return id;
		}

		// The id a reference such as @drawable/icon names, if known.
		public int? Reference(string reference)
		{
			if (!reference.StartsWith("@")) return null;
			var body = reference.TrimStart('@', '+');
			if (body.StartsWith("android:")) return Framework.TryGetValue(body.Substring(8), out var fw) ? fw : (int?)null;
			var slash = body.IndexOf('/');
			return slash < 0 ? null : Lookup(body.Substring(0, slash), body.Substring(slash + 1));
		}

		string Value(string kind, string name, int depth = 0)
		{
			if (!_values.TryGetValue(kind + "/" + name, out var v))
			{
				var key = _values.Keys.FirstOrDefault(k => string.Equals(k, kind + "/" + name, StringComparison.OrdinalIgnoreCase));
				if (key == null) return null;
				v = _values[key];
			}
			if (depth < 8 && v.StartsWith("@") && !v.StartsWith("@android:"))
			{
				var body = v.Substring(1);
				var slash = body.IndexOf('/');
				if (slash > 0) return Value(body.Substring(0, slash), body.Substring(slash + 1), depth + 1) ?? v;
			}
			return v;
		}

		public string GetValue(string kind, int id)
		{
			var n = NameOf(id);
			var v = n == null ? null : Value(n.Value.Key, n.Value.Value);
			return v ?? throw new Resources.NotFoundException($"{kind} resource ID #0x{id:x}" + (n != null ? " (" + n.Value.Value + ")" : "") + " has no value in Resources/values");
		}

		public string[] GetArray(int id)
		{
			var n = NameOf(id);
			if (n != null && _arrays.TryGetValue(n.Value.Value, out var a)) return a;
			throw new Resources.NotFoundException($"Array resource ID #0x{id:x}");
		}

		public Color GetColor(int id)
		{
			switch (id)
			{
				case Android.Resource.Color.Transparent: return Color.Transparent;
				case Android.Resource.Color.White: return Color.White;
				case Android.Resource.Color.Black: return Color.Black;
			}
			return ParseColor(GetValue("color", id));
		}

		static Color ParseColor(string value)
		{
			if (value == "@android:color/transparent") return Color.Transparent;
			if (value == "@android:color/white") return Color.White;
			if (value == "@android:color/black") return Color.Black;
			return Color.ParseColor(value);
		}

		public Drawable GetDrawable(int id)
		{
			if (id == Android.Resource.Color.Transparent || id == Android.Resource.Color.White || id == Android.Resource.Color.Black) return new ColorDrawable(GetColor(id));
			var n = NameOf(id);
			// Android throws Resources.NotFoundException for an id it does not know; here such an
			// id still gives a drawable.
			if (n == null) return new ResourceDrawable("@android:drawable/0x" + id.ToString("x"), Dp(24));
			if (n.Value.Key == "color") return new ColorDrawable(GetColor(id));
			return new ResourceDrawable("@" + n.Value.Key + "/" + n.Value.Value, Dp(24));
		}

		static int Dp(float dp) => (int)(dp * AndroidHost.DisplayMetrics.Density);

		// @drawable/x, @color/x, #rrggbb or @null from a layout attribute.
		public Drawable ResolveDrawable(string value)
		{
			if (value == "@null") return null;
			if (value.StartsWith("#") || value.StartsWith("@android:color/")) return new ColorDrawable(ParseColor(value));
			if (value.StartsWith("@color/")) { var c = Value("color", value.Substring(7)); return new ColorDrawable(c != null ? ParseColor(c) : Color.Transparent); }
			return new ResourceDrawable(value, Dp(24));
		}

		// A literal text, or @string/name.
		public string ResolveString(string value)
		{
			if (value == null) return null;
			if (value.StartsWith("@string/")) return Value("string", value.Substring(8)) ?? value;
			// On Android this reference gives the framework's text; here it gives the name after
			// the prefix, so @android:string/ok shows as ok.
			if (value.StartsWith("@android:string/")) return value.Substring(16);
			return value.Replace("\\n", "\n").Replace("\\'", "'").Replace("\\\"", "\"");
		}

		// 16dp, 12sp, 3px, @dimen/name to pixels.
		public int ResolvePixels(string value) => (int)Math.Round(Pixels(value));

		public float Pixels(string value)
		{
			value = value.Trim();
			if (value.StartsWith("@dimen/")) return Pixels(Value("dimen", value.Substring(7)) ?? "0");
			var m = AndroidHost.DisplayMetrics;
			var units = new[] { "dip", "dp", "sp", "px", "pt", "mm", "in" };
			foreach (var u in units)
				if (value.EndsWith(u))
				{
					var number = float.Parse(value.Substring(0, value.Length - u.Length), CultureInfo.InvariantCulture);
					switch (u)
					{
						case "dip": case "dp": return number * m.Density;
						case "sp": return number * m.ScaledDensity;
						case "pt": return number * m.Xdpi / 72f;
						case "mm": return number * m.Xdpi / 25.4f;
						case "in": return number * m.Xdpi;
						default: return number;
					}
				}
			return float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out var plain) ? plain : 0;
		}

		public int GetIdentifier(string name, string type, string package)
		{
			if (name.Contains(':')) { package = name.Substring(0, name.IndexOf(':')); name = name.Substring(name.IndexOf(':') + 1); }
			if (name.Contains('/')) { type = name.Substring(0, name.IndexOf('/')); name = name.Substring(name.IndexOf('/') + 1); }
			if (package == "android") return Framework.TryGetValue(type + "/" + name, out var fw) ? fw : 0;
			return Lookup(type, name) ?? 0;
		}

		// The root element of Resources/KIND/NAME.xml (or .axml), NAME being the id's name.
		public XElement LoadXml(string kind, int id)
		{
			var n = NameOf(id) ?? throw new Resources.NotFoundException($"{kind} resource ID #0x{id:x} is not in the registered Resource class");
			var name = n.Value;
			lock (_xmlCache)
			{
				if (_xmlCache.TryGetValue(kind + "/" + name, out var cached)) return cached;
				// As with values, only the unqualified folder is searched, so layout-land or other
				// configuration-specific copies that Android would choose are never loaded.
				var dir = _resDir == null ? null : Path.Combine(_resDir, kind);
				if (dir == null || !Directory.Exists(dir)) throw new Resources.NotFoundException($"No folder {dir ?? "Resources/" + kind} (AndroidHost.RegisterResources)");
				var files = Directory.GetFiles(dir).Where(f => f.EndsWith(".xml", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".axml", StringComparison.OrdinalIgnoreCase)).ToList();
				var file = files.FirstOrDefault(f => Path.GetFileNameWithoutExtension(f) == name)
					?? files.FirstOrDefault(f => string.Equals(Path.GetFileNameWithoutExtension(f), name, StringComparison.OrdinalIgnoreCase))
					?? throw new Resources.NotFoundException($"No file for {kind}/{name} in {dir}");
				var root = XDocument.Load(file).Root;
				_xmlCache[kind + "/" + name] = root;
				return root;
			}
		}
	}
}
