/*
 * Holds PayPal settings: credentials, sandbox flag, whether the gateway is active, and the payment
 * methods it offers. Default is loaded or created on first read, then cached; assigning Default
 * replaces it for all later readers.
 */
using ALBELOR.Sys;

namespace Payment.Paypal
{
    internal class Config
    {
        public string ClientID;
        public string Secret;
        public bool TestMode;
        public bool Active;
        public PaymentMethod[] PaymentMethods;

		private static Config _Default;
		internal static Config Default
		{
			get
			{
				return _Default ?? (_Default = EtcHandler<Config>.LoadOrCreate("PAYMENT_PAYPAL_CONFIG", Tools.GetFullEtcPath(nameof(Paypal))));
			}
			set
			{
				_Default = value;
			}
		}
	}
}
