// Stand-in for the payment engine's types of program one (namespace Payment), which can't be had here: only
// the members that its gateway and the test listener use. stubs/ACL/Types.cs holds program two's.

namespace Payment
{
	public enum PaymentMethod
	{
		SWITCH,
		CREDITCARD
	}

	public enum TransactionState
	{
		Pending,
		Authorized,
		Captured,
		Canceled
	}

	public class TransactionInfo
	{
		public string ID;
		public string TransactionID;
		public TransactionState State;
		public decimal Amount;
		public string Currency;
	}

	public class PaymentInfo
	{
		public string Description;
		public decimal Amount;
		public string Currency;
		public PaymentMethod PaymentMethod;
	}
}
