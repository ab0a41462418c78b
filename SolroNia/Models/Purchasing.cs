/*
 * Buys or restores the single in-app product "advert_removal", records ownership in Preferences
 * and removes the ad. MakePurchase and WasItemPurchased each connect to the billing service, do
 * their work and disconnect in a finally block. AcknowledgePurchaseAsync uses that same
 * connection, so it is only called between connect and disconnect. The purchase-success branch and
 * Activate write the same "purchased" preference and call RemoveAd. MakePurchase and
 * CheckIfPurchased are async void, so callers cannot await them and their errors are handled
 * inside.
 */
using SolroNia.Models.Core;
using SolroNia.Views.Core;
using SolroNia.Views.Popups;
using Plugin.InAppBilling;
using System;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;

namespace SolroNia.Models
{
    public static class Purchasing
    {
        public static async void MakePurchase()
        {
            CrossInAppBilling.Current.InTestingMode = false;
            var billing = CrossInAppBilling.Current;
            // On an unsupported platform the method returns with no message and without
            // connecting.
            if (!CrossInAppBilling.IsSupported)
            {
                return;
            }

            string productId = "advert_removal";

            try
            {
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                {
                    MainPage.Current.AddPopup(new QuestionPopup("Sorry", "Unable to connect to App Store.", "Close", null, null, null), -1);
                    return;
                }

                // A null purchase is treated as the user cancelling.
                var purchase = await billing.PurchaseAsync(productId, ItemType.InAppPurchase, null, null);

                if (purchase == null)
                {
                    Toast.Show(MainPage.Current, "Purchase cancelled.", 2000);
                }
                else if (purchase.State == PurchaseState.Purchased)
                {
                    // Acknowledges first, then stores the Crypt.MyBase64Encode value of the device
                    // id, the same value Activate writes.
                    await AcknowledgePurchaseAsync(productId);
                    Preferences.Set("purchased", Crypt.MyBase64Encode(Preferences.Get("Device_Id", "")));
                    Toast.Show(MainPage.Current, "Thanks for purchasing!", 2000);
                    MainPage.Current.RemoveAd();
                }
            }
            catch (InAppBillingPurchaseException purchaseEx)
            {
                string message = "";
                // Errors not listed here leave the message empty, so no popup is shown for them.
                switch (purchaseEx.PurchaseError)
                {
                    case PurchaseError.AppStoreUnavailable:
                        message = "Currently the app store seems to be unavailble. Try again later.";
                        break;
                    case PurchaseError.BillingUnavailable:
                        message = "Billing seems to be unavailable. Please try again later.";
                        break;
                    case PurchaseError.PaymentInvalid:
                        message = "Payment seems to be invalid. Please try again.";
                        break;
                    case PurchaseError.PaymentNotAllowed:
                        message = "Payment does not seem to be enabled/allowed. Please try again.";
                        break;
                    // Owning the product already counts as success: it is acknowledged and
                    // activated, and the message stays empty so no error popup follows.
                    case PurchaseError.AlreadyOwned:
                        await AcknowledgePurchaseAsync(productId);
                        MainPage.Current.AddPopup(new QuestionPopup("Great!", "You already own this product.", "Close", null, null, null), -1);
                        message = "";
                        Activate();
                        break;
                }

                if (message != "")
                {
                    MainPage.Current.AddPopup(new QuestionPopup("Error", message, "Close", null, null, null), -1);
                }
            }
            catch (Exception)
            {
                MainPage.Current.AddPopup(new QuestionPopup("Error", "Something went wrong. Please try again later.", "Close", null, null, null), -1);
            }
            finally
            {
                // Runs on every path after the connect attempt, including the early return when
                // the connection fails.
                await billing.DisconnectAsync();
            }

            // Reached only when the try block finishes or an exception is caught; both early
            // returns skip it.
            CrossInAppBilling.Dispose();
        }

        /// <summary>
        /// Returns true only when a purchase record matches productId with state Purchased. A
        /// failed connection, a null list or any exception gives false. The "unable to connect"
        /// popup appears only when MainPage.IsGoogleServices is set.
        /// </summary>
        public static async Task<bool> WasItemPurchased(string productId)
        {
            var billing = CrossInAppBilling.Current;
            try
            {
                var connected = await billing.ConnectAsync(true);
                if (!connected)
                {
                    if (MainPage.IsGoogleServices)
                    {
                        MainPage.Current.AddPopup(new QuestionPopup("Sorry", "Unable to connect to App Store.", "Close", null, null, null), -1);
                    }
                    return false;
                }

                var purchases = await billing.GetPurchasesAsync(ItemType.InAppPurchase);

                // A null purchase list falls through to false by way of the ?? operator.
                if (purchases?.Any(p => p.ProductId == productId && p.State == PurchaseState.Purchased) ?? false)
                {
                    await AcknowledgePurchaseAsync(productId);
                    return true;
                }

                return false;
            }
            catch (InAppBillingPurchaseException)
            {
            }
            catch (Exception)
            {
            }
            finally
            {
                await billing.DisconnectAsync();
            }

            return false;
        }

        /// <summary>
        /// Silent mode shows nothing. Otherwise a loading popup stays open while the check runs, a
        /// toast reports the result and the popup is then closed.
        /// </summary>
        public static async void CheckIfPurchased(bool silent = true)
        {
            LoadingPopup pop = null;

            if (!silent)
            {
                pop = new LoadingPopup("Checking", "Please wait...", null);
                MainPage.Current.AddPopup(pop, -1);
            }

            if (await WasItemPurchased("advert_removal"))
            {
                Activate();

                if (!silent)
                {
                    Toast.Show(MainPage.Current, "Thank you!", 3000);
                }
            }
            else if (!silent)
            {
                Toast.Show(MainPage.Current, "Purchase not found.", 3000);
            }

            if (!silent)
            {
                pop?.Close();
            }
        }

        static void Activate()
        {
            Preferences.Set("purchased", Crypt.MyBase64Encode(Preferences.Get("Device_Id", "")));
            MainPage.Current?.RemoveAd();
        }

        /// <summary>
        /// Finalizes the purchase only on Android and only when it is not yet acknowledged; a null
        /// IsAcknowledged counts as not acknowledged. On other platforms the lookup still runs but
        /// changes nothing.
        /// </summary>
        static async Task AcknowledgePurchaseAsync(string productId)
        {
            var purchases = await CrossInAppBilling.Current.GetPurchasesAsync(ItemType.InAppPurchase);
            var purchase = purchases.FirstOrDefault(x => x.ProductId == productId);

            if (purchase != null && purchase.State == PurchaseState.Purchased && Device.RuntimePlatform == Device.Android)
            {
                if (!purchase.IsAcknowledged.GetValueOrDefault(false))
                {
                    await CrossInAppBilling.Current.FinalizePurchaseAsync(new string[] { purchase.PurchaseToken });
                }
            }
        }
    }
}
