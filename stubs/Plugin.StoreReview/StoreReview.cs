// Plain stand-in for the store review plug-in: opening the store page is printed on the terminal.
using System;

namespace Plugin.StoreReview
{
	public static class CrossStoreReview
	{
		public static bool IsSupported => true;
		public static StoreReviewImplementation Current { get; } = new StoreReviewImplementation();
	}

	public class StoreReviewImplementation
	{
		public void OpenStoreReviewPage(string appId) => Console.WriteLine($"[store] review page of {appId} opened");
	}
}
