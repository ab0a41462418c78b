// Stand-in for Plugin.InAppBilling: the phone's store, which holds no purchase for this app and completes none.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace Plugin.InAppBilling
{
	public enum ItemType { InAppPurchase, Subscription }

	public enum PurchaseState { Purchased, Canceled, Pending }

	public enum PurchaseError { AppStoreUnavailable, BillingUnavailable, PaymentInvalid, PaymentNotAllowed, AlreadyOwned }

	public class InAppBillingPurchaseException : Exception
	{
		public InAppBillingPurchaseException(PurchaseError error, string message = null) : base(message ?? error.ToString()) { PurchaseError = error; }
		public PurchaseError PurchaseError { get; }
	}

	public class InAppBillingPurchase
	{
		public string ProductId { get; set; }
		public PurchaseState State { get; set; }
		public bool? IsAcknowledged { get; set; }
		public string PurchaseToken { get; set; }
	}

	public interface IInAppBilling : IDisposable
	{
		bool InTestingMode { get; set; }
		Task<bool> ConnectAsync(bool enablePendingPurchases = true);
		Task DisconnectAsync();
		Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null);
		Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType);
		Task<bool> FinalizePurchaseAsync(params string[] purchaseTokens);
	}

	public static class CrossInAppBilling
	{
		static IInAppBilling current;

		public static bool IsSupported => true;

		// a test may install another store here; Dispose() drops it and the next use gets the phone's store again
		public static IInAppBilling Current { get => current ?? (current = new InAppBillingImplementation()); set => current = value; }

		public static void Dispose()
		{
			current?.Dispose();
			current = null;
		}
	}

	// The phone's store: it connects, owns nothing for this account, and the purchase sheet is closed without paying.
	public class InAppBillingImplementation : IInAppBilling
	{
		bool connected;

		public bool InTestingMode { get; set; }

		public Task<bool> ConnectAsync(bool enablePendingPurchases = true) => Task.FromResult(connected = true);

		public Task DisconnectAsync() { connected = false; return Task.CompletedTask; }

		/// <summary>
		/// Gives null at once and shows no purchase sheet, unlike Plugin.InAppBilling, which opens
		/// the store's purchase flow for the product.
		/// </summary>
		public Task<InAppBillingPurchase> PurchaseAsync(string productId, ItemType itemType, string obfuscatedAccountId = null, string obfuscatedProfileId = null)
		{
			Connected();
			return Task.FromResult<InAppBillingPurchase>(null);
		}

		/// <summary>
		/// Always empty here, whatever was bought, unlike Plugin.InAppBilling, which asks the store
		/// for the account's purchases of that type.
		/// </summary>
		public Task<IEnumerable<InAppBillingPurchase>> GetPurchasesAsync(ItemType itemType)
		{
			Connected();
			return Task.FromResult(Enumerable.Empty<InAppBillingPurchase>());
		}

		public Task<bool> FinalizePurchaseAsync(params string[] purchaseTokens)
		{
			Connected();
			return Task.FromResult(false);
		}

		void Connected()
		{
			if (!connected) throw new InAppBillingPurchaseException(PurchaseError.BillingUnavailable, "Not connected to the store.");
		}

		public void Dispose() => connected = false;
	}
}
