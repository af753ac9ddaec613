// Stand-in for the payment engine's types of program two (namespace GarreMex.Payment), which can't be had
// here: only the members that its gateway and the test listener use. stubs/ALBELOR/Types.cs holds program one's.

namespace GarreMex.Payment
{
	public enum PaymentMethod
	{
		PayPalWallet,
		CreditCard
	}

	public enum TransactionState
	{
		Waiting,
		Authorized,
		Paid,
		Cancel
	}

	public class TransactionInfo
	{
		public string ID;
		public string TransactionID;
		public string ProviderCode;
		public TransactionState State;
		public decimal Amount;
		public string Currency;
	}

	public class PaymentInfo
	{
		public string Description;
		public string InvoiceNumber;
		public decimal Amount;
		public string Currency;
		public PaymentMethod PaymentMethod;
	}

	public class TransactionResult
	{
	}

	/// <summary>
	/// The outcome comes later, through the gateway's callback.
	/// </summary>
	public class TransactionDelegated : TransactionResult
	{
		public readonly TransactionInfo Info;

		public TransactionDelegated(TransactionInfo info)
		{
			Info = info;
		}
	}
}
