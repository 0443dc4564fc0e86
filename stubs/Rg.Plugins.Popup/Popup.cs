// Small working replacement of the Rg.Plugins.Popup library (not served): PopupPage and PopupNavigation with a real
// stack of popups shown over the current page. Pushing and popping raise the pages' appearing/disappearing and are
// marshalled to the main thread. The screen of the stand-in device shows the top popup.
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Rg.Plugins.Popup.Contracts;
using Rg.Plugins.Popup.Pages;
using Xamarin.Forms;

namespace Rg.Plugins.Popup.Pages
{
	public class PopupPage : ContentPage
	{
		/// <summary>
		/// Hardware back while the popup is on top; true when the page handled it.
		/// </summary>
		public bool SendBackButtonPressedToPopup() => OnBackButtonPressed();
	}
}

namespace Rg.Plugins.Popup.Extensions
{
	internal static class PopupExtensions
	{
	}
}

namespace Rg.Plugins.Popup.Contracts
{
	public interface IPopupNavigation
	{
		IReadOnlyList<PopupPage> PopupStack { get; }
		event EventHandler<PopupPage> Pushed;
		event EventHandler<PopupPage> Popped;
		Task PushAsync(PopupPage page, bool animate = true);
		Task PopAsync(bool animate = true);
	}
}

namespace Rg.Plugins.Popup.Services
{
	public class PopupNavigation : IPopupNavigation
	{
		private readonly List<PopupPage> _stack = new List<PopupPage>();

		public static IPopupNavigation Instance { get; } = new PopupNavigation();

		public IReadOnlyList<PopupPage> PopupStack => _stack;

		public event EventHandler<PopupPage> Pushed;
		public event EventHandler<PopupPage> Popped;

		public Task PushAsync(PopupPage page, bool animate = true) => OnMainThread(() =>
		{
			page.Parent = Application.Current;
			_stack.Add(page);
			page.SendAppearing();
			Pushed?.Invoke(this, page);
		});

		public Task PopAsync(bool animate = true) => OnMainThread(() =>
		{
			if (_stack.Count == 0)
				throw new InvalidOperationException("No Page in PopupStack");
			var page = _stack[_stack.Count - 1];
			_stack.RemoveAt(_stack.Count - 1);
			page.SendDisappearing();
			page.Parent = null;
			Popped?.Invoke(this, page);
		});

		private static Task OnMainThread(Action action)
		{
			var done = new TaskCompletionSource<bool>();
			Device.BeginInvokeOnMainThread(() =>
			{
				try
				{
					action();
					done.SetResult(true);
				}
				catch (Exception ex)
				{
					done.SetException(ex);
				}
			});
			return done.Task;
		}
	}
}
