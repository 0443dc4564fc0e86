// Billing stand-in for the app store (not served): it answers unpaid. It owns no purchases and the store refuses
// every payment, the way a store refuses one; prices come from its own product list. Only a test's own call
// (GivePurchaseForTest) may give it a purchase. IsSupported is true, so the app's own paths run.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
	public enum ItemType { InAppPurchase, Subscription }

	public enum PurchaseState { Purchased, Canceled, Refunded, Purchasing, Failed, Restored, Deferred, FreeTrial, PaymentPending, Unknown }

	public enum PurchaseError
	{
		BillingUnavailable, DeveloperError, ItemUnavailable, GeneralError, UserCancelled, AppStoreUnavailable, PaymentNotAllowed,
		PaymentInvalid, InvalidProduct, ProductRequestFailed, RestoreFailed, ServiceUnavailable, AlreadyOwned, NotOwned
	}

	public class InAppBillingProduct
	{
		public string ProductId { get; set; }
		public string Name { get; set; }
		public string LocalizedPrice { get; set; }
	}

	public class InAppBillingPurchase
	{
		public string ProductId { get; set; }
		public string TransactionIdentifier { get; set; }
		public DateTime TransactionDateUtc { get; set; }
		public PurchaseState State { get; set; }
		public bool AutoRenewing { get; set; }
		public bool? IsAcknowledged { get; set; }
	}

	public class InAppBillingPurchaseException : Exception
	{
		public InAppBillingPurchaseException(PurchaseError error, string message) : base(message)
		{
			PurchaseError = error;
		}

		public PurchaseError PurchaseError { get; }
	}

	public interface IInAppBillingVerifyPurchase
	{
	}

	public static class CrossInAppBilling
	{
		public static bool IsSupported => true;
		public static InAppBillingImplementation Current { get; } = new InAppBillingImplementation();
	}

	public class InAppBillingImplementation
	{
		private static readonly Dictionary<string, string> _prices = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
		{
			{ "net.melnetia.tuneityourself.subscription.monthly", "$2.99" },
			{ "net.melnetia.tuneityourself.subscription.yearly", "$24.99" },
			{ "net.melnetia.tuneityourself.betatesters.free", "$0.00" },
		};

		private readonly List<(ItemType Type, InAppBillingPurchase Purchase)> _owned = new List<(ItemType, InAppBillingPurchase)>();

		/// <summary>
		/// For tests only: the store records a purchase of the product, as if paid.
		/// </summary>
		public void GivePurchaseForTest(string productId, ItemType type, PurchaseState state = PurchaseState.Purchased)
		{
			lock (_owned)
				_owned.Add((type, new InAppBillingPurchase()
				{
					ProductId = productId,
					TransactionIdentifier = Guid.NewGuid().ToString(),
					TransactionDateUtc = DateTime.UtcNow,
					State = state,
					AutoRenewing = type == ItemType.Subscription,
					IsAcknowledged = false,
				}));
		}

		public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(true);

		public Task DisconnectAsync() => Task.CompletedTask;

		public Task<IEnumerable<InAppBillingProduct>> GetProductInfoAsync(ItemType itemType, params string[] productIds) =>
			Task.FromResult<IEnumerable<InAppBillingProduct>>(productIds.Where(_prices.ContainsKey)
				.Select(id => new InAppBillingProduct() { ProductId = id, Name = id, LocalizedPrice = _prices[id] }).ToList());

		public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
		{
			lock (_owned)
				return Task.FromResult<IEnumerable<InAppBillingPurchase>>(_owned.Where(o => o.Type == itemType).Select(o => o.Purchase).ToList());
		}

		/// <summary>
		/// Gives back a purchase the store already holds for the product; any new payment is refused.
		/// </summary>
		public async Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType)
		{
			if (!_prices.ContainsKey(productId))
				throw new InAppBillingPurchaseException(PurchaseError.InvalidProduct, "The product is not in the store.");
			var owned = (await GetPurchasesAsync(itemType)).LastOrDefault(p => string.Equals(p.ProductId, productId, StringComparison.OrdinalIgnoreCase));
			if (owned == null)
				throw new InAppBillingPurchaseException(PurchaseError.PaymentInvalid, "The store refused the payment.");
			return owned;
		}

		public Task<IEnumerable<(string Id, bool Success)>> FinalizePurchaseAsync(params string[] transactionIdentifier) =>
			Task.FromResult<IEnumerable<(string, bool)>>(transactionIdentifier.Select(id => (id, true)).ToList());
	}
}
