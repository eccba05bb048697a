using System;

namespace Summit_Supply_Shop
{
	// A named group of wallets.
	internal sealed class WalletGroup
	{
		public string Id;
		public string Name;
		public bool Persistent;
	}

	// A coin balance, optionally owned by a player.
	internal sealed class Wallet
	{
		public string Id;
		public string GroupId;
		public string OwnerKey;
		public string DisplayName;
		public int Balance;
	}

	// One thing worth telling a player about.
	internal sealed class LedgerEntry
	{
		/// <summary>
		/// Describe, IsMoneyTransfer and IsPurchase all switch on these byte codes, so a new kind
		/// must be added to each.
		/// </summary>
		public const byte Buy = 1;
		public const byte Sent = 2;
		public const byte Received = 3;
		public const byte AskSent = 4;
		public const byte AskReceived = 5;
		public const byte AskAccepted = 6;
		public const byte AskDenied = 7;
		public const byte Luggage = 8;
		public const byte Host = 9;
		public byte Kind;
		public int Amount;
		// The wallet on the other end, for the kinds that have one.
		public string OtherName;
		public string Note;
		// What was bought, for purchases.
		public string ItemName;
		public string Describe()
		{
			string note = string.IsNullOrEmpty(Note) ? string.Empty : " — " + Note;
			switch (Kind)
			{
				// A null ItemName shows as "item".
				case Buy: return "Bought " + (ItemName ?? "item") + " for " + Amount + " coins";
				case Sent: return "Sent " + Amount + " coins to " + OtherName + note;
				case Received: return "Received " + Amount + " coins from " + OtherName + note;
				case AskSent: return "Requested " + Amount + " coins from " + OtherName + note;
				case AskReceived: return OtherName + " requested " + Amount + " coins" + note;
				case AskAccepted: return "Paid " + Amount + " coins to " + OtherName + " (request)" + note;
				// An empty OtherName drops the parenthesised name entirely.
				case AskDenied: return "Denied a " + Amount + " coin request " + (string.IsNullOrEmpty(OtherName) ? "" : "(" + OtherName + ")") + note;
				case Luggage: return "Found " + Amount + " coins in luggage";
				// The sign of Amount picks added or removed, and the text shows the magnitude. For
				// example, -50 gives "Host removed 50 coins".
				case Host: return (Amount >= 0 ? "Host added " : "Host removed ") + Math.Abs(Amount) + " coins";
			}
			// An unknown Kind still gives a readable line with the amount and note.
			return Amount + " coins" + note;
		}
		// The kinds that involve another wallet.
		internal bool IsMoneyTransfer()
		{
			// Together with IsPurchase this splits the nine kinds with no overlap. Kinds outside
			// both lists return false from each.
			switch (Kind)
			{
				case Sent:
				case Received:
				case AskSent:
				case AskReceived:
				case AskAccepted:
				case AskDenied:
					return true;
			}
			return false;
		}
		// Purchases, luggage finds and host adjustments.
		internal bool IsPurchase()
		{
			return Kind == Buy || Kind == Luggage || Kind == Host;
		}
	}
}
