/*
 * Holds the PayPal settings. They are loaded from the Paypal etc path, or created there, on the
 * first read of Default and then cached; assigning Default replaces the cached instance.
 */
using System.Diagnostics.CodeAnalysis;
using ACL.Sys;

namespace GarreMex.Payment.Paypal
{
	[SuppressMessage("ReSharper", "InconsistentNaming")]
	internal class Config
	{
		internal static Config Default
		{
			get
			{
				return _Default ?? (_Default = EtcHandler<Config>.LoadOrCreate("PAYMENT_PAYPAL_CONFIG", Tools.GetFullEtcPath("Paypal"), null));
			}
			set
			{
				_Default = value;
			}
		}

		public string ClientID;
		public string Secret;
		public bool TestMode;
		public bool Active;
		public PaymentMethod[] PaymentMethods;

		private static Config _Default;
	}
}
