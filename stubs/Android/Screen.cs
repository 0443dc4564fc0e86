// Stand-in for the device's touch screen and Xamarin.Forms' Android renderers: the terminal. It shows the page on top
// (top popup, else top modal page, else the navigation's top page, else MainPage) as text, one line a control, and
// raises what a platform raises when the shown page changes (appearing/disappearing), when a scroll is asked for, and
// when the app asks for an alert or action sheet. Commands (one a line): tap NAME|"text", type NAME text,
// choose NAME index|text, toggle NAME, slide NAME value, pick NAME index, menu NAME index "action", answer text,
// back, sleep, resume, wait SECONDS, show, quit.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Rg.Plugins.Popup.Pages;
using Rg.Plugins.Popup.Services;
using Xamarin.Forms;
using Xamarin.Forms.Internals;
using Xamarin.Forms.Platform.Android;

namespace Android.StandIn
{
	/// <summary>
	/// Show ties the application's modal navigation, added descendants, alerts and action sheets to
	/// the screen and listens to Looper.Main, so after each piece of main-thread work Check
	/// recomputes the chain of pages on top and sends their appearing and disappearing. Command
	/// splits a line into words, keeping quoted words whole, and runs every command but show, wait
	/// and sleep through Act: the touch runs on the main thread, the app settles, then the page on
	/// top is printed. _pending holds a page still to be printed, _work counts work done since the
	/// last print, and _failed keeps a screen error from being followed by a print.
	/// </summary>
	public sealed class Screen
	{
		private class ScreenError : Exception
		{
			public ScreenError(string message) : base(message) { }
		}

		private static readonly FieldInfo ScopeNames = typeof(NameScope).GetField("_names", BindingFlags.NonPublic | BindingFlags.Instance);

		public static Screen Current { get; } = new Screen();

		internal readonly PlatformNavigation Navigation = new PlatformNavigation();
		private readonly List<object> _dialogs = new List<object>();
		private readonly ConditionalWeakTable<ScrollView, object> _hooked = new ConditionalWeakTable<ScrollView, object>();
		private readonly ConditionalWeakTable<WebView, object> _hookedWeb = new ConditionalWeakTable<WebView, object>();
		private Application _app;
		private FormsAppCompatActivity _activity;
		private Page _mainPage, _shown, _pending;
		private List<Page> _chain = new List<Page>();
		private volatile bool _busy;
		private bool _failed;
		private int _work;

		internal void Show(Application app, FormsAppCompatActivity activity)
		{
			_app = app;
			_activity = activity;
			app.NavigationProxy.Inner = Navigation;
			app.DescendantAdded += (s, e) => Hook(e.Element);
			MessagingCenter.Subscribe<Page, AlertArguments>(this, Page.AlertSignalName, (page, args) => Open(args));
			MessagingCenter.Subscribe<Page, ActionSheetArguments>(this, Page.ActionSheetSignalName, (page, args) => Open(args));
			Looper.Main.AfterWork += idle =>
			{
				if (!idle)
					_work++;
				Check();
				if (idle && _pending != null && !_busy)
					Print(_shown);
			};
		}

		private void Open(object dialog)
		{
			_dialogs.Add(dialog);
			_pending = _shown;
		}

		/// <summary>
		/// Finds the page on top; when it changed, the pages that left the screen disappear and the new ones appear.
		/// A page that was shown and left again before it was printed is printed then.
		/// </summary>
		private void Check()
		{
			for (int i = 0; i < 20; i++)
			{
				if (_app.MainPage != _mainPage)
				{
					_mainPage = _app.MainPage;
					Navigation.Modals.Clear();
				}
				var chain = new List<Page>();
				for (var p = Navigation.Modals.LastOrDefault() ?? _mainPage; p != null; p = p is IPageContainer<Page> c ? c.CurrentPage : (p as FlyoutPage)?.Detail)
					chain.Add(p);
				var popups = PopupNavigation.Instance.PopupStack;
				var shown = popups.Count > 0 ? popups[popups.Count - 1] : chain.LastOrDefault();
				if (shown == _shown && chain.SequenceEqual(_chain))
					return;
				if (shown != _shown)
				{
					if (_pending != null)
						Print(_pending);
					_pending = _shown = shown;
					if (shown is PopupPage)
					{
						shown.IsPlatformEnabled = true;
						Hook(shown);
					}
				}
				var old = _chain;
				_chain = chain;
				foreach (var page in Enumerable.Reverse(old).Except(chain))
					page.SendDisappearing();
				foreach (var page in chain.Except(old))
				{
					page.IsPlatformEnabled = true;
					Hook(page);
					page.SendAppearing();
					HookWeb(page);
				}
			}
		}

		/// <summary>
		/// As a scroll view's renderer: a scroll asked for is done at once.
		/// </summary>
		private void Hook(Element root)
		{
			foreach (var view in new[] { root }.Concat(root.Descendants()).OfType<ScrollView>())
			{
				if (_hooked.TryGetValue(view, out _))
					continue;
				_hooked.Add(view, null);
				view.ScrollToRequested += (s, e) =>
				{
					if (e.Mode == ScrollToMode.Position)
						((IScrollViewController)view).SetScrolledPosition(e.ScrollX, e.ScrollY);
					((IScrollViewController)view).SendScrollFinished();
				};
			}
		}

		/// <summary>
		/// As a web view's renderer: each source set is navigated to (nothing is fetched, the device is offline) and the
		/// view hears Navigating and Navigated, after the page's appearing.
		/// </summary>
		private void HookWeb(Element root)
		{
			foreach (var web in new[] { root }.Concat(root.Descendants()).OfType<WebView>())
			{
				if (_hookedWeb.TryGetValue(web, out _))
					continue;
				_hookedWeb.Add(web, null);
				void Load()
				{
					var source = web.Source;
					if (source == null)
						return;
					var url = source is UrlWebViewSource u ? u.Url : (source as HtmlWebViewSource)?.BaseUrl;
					Looper.Main.Post(() =>
					{
						web.SendNavigating(new WebNavigatingEventArgs(WebNavigationEvent.NewPage, source, url));
						// Every URL source is reported as failed and every HTML source as
						// succeeded, since nothing is loaded; a phone's web view loads the page
						// and reports its real outcome.
						web.SendNavigated(new WebNavigatedEventArgs(WebNavigationEvent.NewPage, source, url,
							source is UrlWebViewSource ? WebNavigationResult.Failure : WebNavigationResult.Success));
					});
				}
				web.PropertyChanged += (s, e) => { if (e.PropertyName == WebView.SourceProperty.PropertyName) Load(); };
				Load();
			}
		}

		/// <summary>
		/// Runs a touch on the main thread, lets the app settle and shows the screen.
		/// </summary>
		internal void Act(Action action, bool always = true)
		{
			_busy = true;
			if (action != null)
				Looper.Main.Run(action);
			Looper.Main.WaitQuiet();
			Looper.Main.Run(() =>
			{
				if (_pending != null || (always || _work > 0) && !_failed)
					Print(_shown);
				_failed = false;
			});
			_busy = false;
		}

		public void Command(string line)
		{
			var matches = Regex.Matches(line, "\"([^\"]*)\"|\\S+");
			var words = matches.Select(m => m.Groups[1].Success ? m.Groups[1].Value : m.Value).ToList();
			string Rest(int index)
			{
				var rest = matches.Count > index ? line.Substring(matches[index].Index).Trim() : "";
				return rest.Length > 1 && rest.StartsWith("\"") && rest.EndsWith("\"") ? rest.Substring(1, rest.Length - 2) : rest;
			}
			switch (words[0])
			{
				case "show":
					Act(null);
					return;
				case "wait":
					Thread.Sleep(TimeSpan.FromSeconds(double.Parse(words[1], CultureInfo.InvariantCulture)));
					Act(null, false);
					return;
				case "sleep":
					Looper.Main.Run(AndroidDevice.Sleep);
					Console.WriteLine("[device] the app is in the background");
					_work = 0;
					return;
			}
			Act(() =>
			{
				try
				{
					Do(words, matches.Select(m => m.Groups[1].Success).ToList(), Rest);
				}
				catch (ScreenError error)
				{
					Console.WriteLine($"[screen] {error.Message}");
					_failed = true;
				}
			});
		}

		private void Do(List<string> words, List<bool> quoted, Func<int, string> rest)
		{
			string Arg(int index) => words.Count > index ? words[index] : throw new ScreenError($"{words[0]}: too few words");
			int Index(int index) => int.TryParse(Arg(index), out var value) ? value : throw new ScreenError($"{words[0]}: {Arg(index)} is no number");
			T Control<T>() where T : Element => Find(Arg(1)) as T ?? throw new ScreenError($"{Arg(1)} is no {typeof(T).Name}");
			switch (words[0])
			{
				case "tap":
					Tap(quoted[1] || !Names(_shown).ContainsValue(Arg(1)) ? FindText(Arg(1)) : Find(Arg(1)));
					break;
				case "type":
					var input = Control<InputView>();
					// Setting Text raises one text change carrying the whole text, and Completed
					// is sent as if the return key were pressed; on a phone, typing changes the
					// text one key at a time, and Completed comes only from that key.
					input.Text = rest(2);
					(input as Entry)?.SendCompleted();
					break;
				case "choose":
					var picker = Control<Picker>();
					var choice = int.TryParse(Arg(2), out var number) ? number : picker.Items.IndexOf(rest(2));
					picker.SelectedIndex = choice >= 0 && choice < picker.Items.Count ? choice : throw new ScreenError($"{Arg(1)} has no item {Arg(2)}");
					break;
				case "toggle":
					if (Find(Arg(1)) is CheckBox box)
						box.IsChecked = !box.IsChecked;
					else
						Control<Switch>().IsToggled = !Control<Switch>().IsToggled;
					break;
				case "slide":
					Control<Slider>().Value = double.Parse(Arg(2), CultureInfo.InvariantCulture);
					break;
				case "pick":
					var list = Control<ListView>();
					list.NotifyRowTapped(Index(2), Row(list, Index(2)));
					break;
				case "menu":
					var item = Row(Control<ListView>(), Index(2)).ContextActions.FirstOrDefault(m => m.Text == Arg(3)) ?? throw new ScreenError($"row {Arg(2)} has no action {Arg(3)}");
					((IMenuItemController)item).Activate();
					break;
				case "answer":
					Answer(rest(1));
					break;
				case "back":
					if (_dialogs.Count > 0)
						Answer(null);
					else
						_activity.OnBackPressed();
					break;
				case "resume":
					AndroidDevice.Resume();
					break;
				default:
					throw new ScreenError($"unknown command {words[0]}");
			}
		}

		private static Cell Row(ListView list, int index)
		{
			var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
			return index >= 0 && index < rows.Count ? rows[index] : throw new ScreenError($"{list.GetType().Name} has no row {index}");
		}

		/// <summary>
		/// Answers the open dialog with one of its buttons (null: the dialog is dismissed).
		/// </summary>
		private void Answer(string text)
		{
			var dialog = _dialogs.LastOrDefault() ?? throw new ScreenError("no alert or action sheet is open");
			if (dialog is AlertArguments alert)
			{
				if (text != null && text != alert.Accept && text != alert.Cancel)
					throw new ScreenError($"the alert has no button \"{text}\"");
				_dialogs.Remove(dialog);
				alert.SetResult(text != null && text == alert.Accept);
			}
			else if (dialog is ActionSheetArguments sheet)
			{
				if (text != null && text != sheet.Cancel && text != sheet.Destruction && !sheet.Buttons.Contains(text))
					throw new ScreenError($"the action sheet has no button \"{text}\"");
				_dialogs.Remove(dialog);
				sheet.SetResult(text);
			}
		}

		private static void Tap(Element element)
		{
			switch (element)
			{
				case Button button:
					// A tap on a disabled button is reported as a screen error instead of being
					// sent; on a phone the tap would simply do nothing.
					if (!button.IsEnabled)
						throw new ScreenError($"button \"{button.Text}\" is disabled");
					button.SendClicked();
					return;
				case ImageButton button:
					if (!button.IsEnabled)
						throw new ScreenError("the image button is disabled");
					button.SendClicked();
					return;
				case MenuItem item:
					((IMenuItemController)item).Activate();
					return;
			}
			// A tap lands on the nearest view (itself or around it) that listens for taps.
			for (var view = element as View; view != null; view = view.Parent as View)
			{
				// Only the first tap recognizer on a view fires, once, whatever its
				// NumberOfTapsRequired; on a phone a single tap fires each of the view's
				// recognizers that need one tap.
				var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().FirstOrDefault();
				if (tap != null)
				{
					tap.SendTapped(view);
					return;
				}
			}
			throw new ScreenError($"nothing to tap at {element.GetType().Name}");
		}

		private IEnumerable<Element> Controls() => Visible(_shown).Concat(_shown.ToolbarItems);

		private Element Find(string name)
		{
			var names = Names(_shown);
			return Controls().FirstOrDefault(e => names.TryGetValue(e, out var n) && n == name) ?? throw new ScreenError($"no control {name} on the screen");
		}

		private Element FindText(string text) =>
			Controls().FirstOrDefault(e => e is Button b ? b.Text == text : e is MenuItem m ? m.Text == text
				: e is ImageButton i ? (i.Source as FileImageSource)?.File == text : e is Label l && LabelText(l) == text)
			?? throw new ScreenError($"no \"{text}\" on the screen");

		private static IEnumerable<Element> Visible(Element element)
		{
			if (element is VisualElement visual && !visual.IsVisible)
				yield break;
			yield return element;
			if (element is ListView)
				yield break;
			foreach (var child in element.LogicalChildren)
				foreach (var descendant in Visible(child))
					yield return descendant;
		}

		/// <summary>
		/// The x:Name of each named element, from the name scopes of the page and of its templates.
		/// </summary>
		private static Dictionary<object, string> Names(Element root)
		{
			var names = new Dictionary<object, string>();
			foreach (var element in new[] { root }.Concat(root.Descendants()))
				if (NameScope.GetNameScope(element) is NameScope scope)
					foreach (var pair in (Dictionary<string, object>)ScopeNames.GetValue(scope))
						names.TryAdd(pair.Value, pair.Key);
			return names;
		}

		private void Print(Page page)
		{
			_pending = null;
			_work = 0;
			if (page == null)
				return;
			var names = Names(page);
			var kind = page is PopupPage ? "popup " : Navigation.Modals.Count > 0 ? "modal " : "";
			var text = new StringBuilder($"== {kind}{page.GetType().Name}{(string.IsNullOrEmpty(page.Title) ? "" : " " + Q(page.Title))}\n");
			foreach (var element in page.ToolbarItems.Concat(Visible(page).Skip(1)))
			{
				names.TryGetValue(element, out var name);
				var line = Line(element, name == null ? "" : " " + name, name != null);
				if (line != null)
					text.Append("  ").Append(line).Append('\n');
			}
			foreach (var dialog in _dialogs)
			{
				if (dialog is AlertArguments alert)
					text.Append($"  [alert] {Q(alert.Title)} {Q(alert.Message)}: {string.Join(" | ", new[] { alert.Accept, alert.Cancel }.Where(b => b != null).Select(Q))}\n");
				else if (dialog is ActionSheetArguments sheet)
					text.Append($"  [action sheet] {Q(sheet.Title)}: {string.Join(" | ", (sheet.Buttons ?? Enumerable.Empty<string>()).Concat(new[] { sheet.Destruction, sheet.Cancel }).Where(b => b != null).Select(Q))}\n");
			}
			Console.Write(text.ToString());
			Console.Out.Flush();
		}

		private static string Line(Element element, string n, bool named)
		{
			var tap = element is View view && view.GestureRecognizers.OfType<TapGestureRecognizer>().Any() ? " [tap]" : "";
			string Enabled(VisualElement e) => e.IsEnabled ? " [enabled]" : " [disabled]";
			switch (element)
			{
				case ToolbarItem item:
					return $"ToolbarItem{n} {Q(item.Text)}{(item.IsEnabled ? "" : " [disabled]")}";
				case Label label:
					var text = LabelText(label);
					return named || tap != "" || !string.IsNullOrEmpty(text) ? $"Label{n}: {Q(text)}{tap}" : null;
				case Button button:
					return $"Button{n} {Q(button.Text)}{Enabled(button)}";
				case ImageButton button:
					return $"ImageButton{n} {Q((button.Source as FileImageSource)?.File)}{Enabled(button)}";
				case InputView input:
					return $"{input.GetType().Name}{n}: {Q(input.Text)}{(input.IsEnabled ? "" : " [disabled]")}";
				case Picker picker:
					var selected = picker.SelectedIndex >= 0 && picker.SelectedIndex < picker.Items.Count ? $"{picker.SelectedIndex} {Q(picker.Items[picker.SelectedIndex])}" : "none";
					return $"Picker{n}: [{string.Join(" | ", picker.Items.Select(Q))}] selected {selected}";
				case Switch toggle:
					return $"Switch{n}: {(toggle.IsToggled ? "on" : "off")}";
				case CheckBox box:
					return $"CheckBox{n}: {(box.IsChecked ? "checked" : "unchecked")}";
				case Slider slider:
					return $"Slider{n}: {Number(slider.Value)} ({Number(slider.Minimum)}..{Number(slider.Maximum)})";
				case DatePicker date:
					return $"DatePicker{n}: {date.Date:yyyy-MM-dd}";
				case ActivityIndicator indicator:
					return $"ActivityIndicator{n}: {(indicator.IsRunning ? "running" : "stopped")}";
				case WebView web:
					var source = web.Source is UrlWebViewSource url ? url.Url
						: web.Source is HtmlWebViewSource html ? $"html {Q(Regex.Match(html.Html ?? "", "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase).Groups[1].Value.Trim())}" : "(none)";
					return $"WebView{n}: {source}";
				case ListView list:
					var rows = ((ITemplatedItemsView<Cell>)list).TemplatedItems;
					var lines = new StringBuilder($"ListView{n}: {rows.Count} rows");
					for (int i = 0; i < rows.Count; i++)
					{
						var cell = rows[i];
						var texts = cell is TextCell textCell ? new[] { textCell.Text, textCell.Detail }
							: cell is ViewCell viewCell ? Visible(viewCell.View).Select(e => e is Label l ? LabelText(l) : (e as Button)?.Text)
							: new[] { cell.BindingContext?.ToString() };
						lines.Append($"\n    [{i}] {string.Join(" | ", texts.Where(t => !string.IsNullOrEmpty(t)).Select(Q))}");
						if (cell.ContextActions.Count > 0)
							lines.Append($" {{{string.Join(", ", cell.ContextActions.Select(m => Q(m.Text)))}}}");
						if (list.SelectedItem != null && Equals(list.SelectedItem, cell.BindingContext))
							lines.Append(" [selected]");
					}
					return lines.ToString();
				case Layout layout when named && layout.BackgroundColor != Color.Default:
					return $"{element.GetType().Name}{n}: background {layout.BackgroundColor.ToHex()}{tap}";
				case Layout _:
				case BoxView _:
				case Image _:
					return tap != "" ? $"{element.GetType().Name}{n}{tap}" : null;
				case View _:
					return named || tap != "" ? $"{element.GetType().Name}{n}{tap}" : null;
			}
			return null;
		}

		private static string LabelText(Label label) => label.FormattedText != null ? string.Concat(label.FormattedText.Spans.Select(s => s.Text)) : label.Text;

		private static string Number(double value) => value.ToString("0.###", CultureInfo.InvariantCulture);

		private static string Q(string text) => text == null ? "null" : "\"" + text.Replace("\r", "").Replace("\n", "\\n") + "\"";
	}
}
