/*
 * Keeps player wallets, their groups and short per-wallet ledgers in static memory, and mirrors
 * the persistent part to a pipe-separated text file. Most entry points first call EnsureLoaded,
 * which reads the file once and installs a built-in session group that is never written out.
 * Mutating methods change the shared dictionaries and lists, then call ScheduleSave and
 * RaiseChanged. The file write happens only when Tick finds that the save deadline has passed, or
 * when SaveNow is called directly. Photon actor numbers are bound to wallet ids, and those
 * bindings are dropped whenever the active group changes.
 */
using BepInEx;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace Summit_Supply_Shop
{
    using Player = Photon.Realtime.Player;

    internal static class WalletStore
    {
        /// <summary>
        /// Cap on ledger entries kept per wallet; Record drops the oldest entries beyond this
        /// count.
        /// </summary>
        private const int MaxLedger = 40;

        /// <summary>Hidden built-in group; never saved.</summary>
        public const string SessionGroupId = "__session__";

        /// <summary>
        /// Raised synchronously by RaiseChanged after group, wallet, balance or binding changes;
        /// Record does not raise it.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Set to the session group id whenever no valid persistent group is active, so after
        /// EnsureLoaded it is never null.
        /// </summary>
        public static string ActiveGroupId { get; private set; }

        /// <summary>Built-in group for the current room session only.</summary>
        public static WalletGroup SessionGroup { get; private set; }

        public static string FilePath
        {
            get
            {
                // GetDirectoryName of the config folder gives its parent, so the file sits in a
                // SummitSupplyShop folder beside the config folder; the BepInEx root is used only
                // when that parent is null.
                return Path.Combine(Path.GetDirectoryName(Paths.ConfigPath) ?? Paths.BepInExRootPath, "SummitSupplyShop", "wallets.sss");
            }
        }

        /// <summary>Persistent groups only (no session row).</summary>
        public static IReadOnlyList<WalletGroup> AllGroups
        {
            get
            {
                EnsureLoaded();
                // The session group is stored in Groups but never added to GroupList, which is why
                // it does not appear here.
                return GroupList;
            }
        }

        /// <summary>Wallets of every group, session wallets included; callers filter by GroupId.</summary>
        public static IReadOnlyList<Wallet> AllWallets
        {
            get
            {
                EnsureLoaded();
                return WalletList;
            }
        }

        public static WalletGroup ActiveGroup
        {
            get
            {
                EnsureLoaded();
                // Returns null for an id that is no longer in Groups, for example a group that was
                // just deleted elsewhere.
                if (!string.IsNullOrEmpty(ActiveGroupId) && Groups.TryGetValue(ActiveGroupId, out var group))
                    return group;
                return null;
            }
        }

        public static bool ActiveIsPersistent
        {
            get { var g = ActiveGroup; return g != null && g.Persistent; }
        }

        public static bool IsSessionGroup(string groupId)
        {
            return string.Equals(groupId, SessionGroupId, StringComparison.Ordinal);
        }

        private static bool GroupIsPersistent(string groupId)
        {
            if (string.IsNullOrEmpty(groupId) || IsSessionGroup(groupId))
                return false;
            // Used by SaveNow to decide which wallets and ledgers to write; a wallet whose group
            // id matches no loaded group counts as not persistent and is left out of the file.
            return Groups.TryGetValue(groupId, out var group) && group != null && group.Persistent;
        }

        private static bool _loaded;
        private static bool _loadFailed;

        /// <summary>
        /// Runs the load at most once per process.
        /// </summary>
        public static void EnsureLoaded()
        {
            if (_loaded)
                return;
            // The flag is set before loading, so a failed or partial load is not retried on later
            // calls.
            _loaded = true;
            LoadFromDisk();
            // LoadFromDisk clears SessionGroup, so it is rebuilt here on every load.
            EnsureSessionGroup();
            // The ACTIVE line is read before any GROUP line, so whether the saved id still names a
            // group can only be checked here, once the whole file is read.
            if (string.IsNullOrEmpty(ActiveGroupId) || !Groups.ContainsKey(ActiveGroupId))
                ActiveGroupId = SessionGroupId;
        }

        private static void EnsureSessionGroup()
        {
            // Both checks are needed: a non-null SessionGroup is not enough if the Groups
            // dictionary has since been cleared.
            if (SessionGroup != null && Groups.ContainsKey(SessionGroupId))
                return;
            SessionGroup = new WalletGroup
            {
                Id = SessionGroupId,
                Name = "This session",
                Persistent = false
            };
            Groups[SessionGroupId] = SessionGroup;
        }

        /// <summary>
        /// A scheduled save happens only if this is called repeatedly. Each ScheduleSave moves the
        /// deadline to 0.35 s after the current unscaled time, so a burst of changes at 10.0 s,
        /// 10.1 s and 10.2 s produces a single write at about 10.55 s.
        /// </summary>
        public static void Tick()
        {
            if (_saveAt < 0f || Time.unscaledTime < _saveAt)
                return;
            // The deadline is reset before saving, so a failing save is not retried every call;
            // the next change schedules another attempt.
            _saveAt = -1f;
            SaveNow();
        }

        public static WalletGroup CreateGroup(string name)
        {
            EnsureLoaded();
            // A blank or null name becomes "Group", and other names are trimmed.
            var group = new WalletGroup
            {
                Id = Guid.NewGuid().ToString("N"),
                Name = string.IsNullOrWhiteSpace(name) ? "Group" : name.Trim(),
                Persistent = true
            };
            Groups[group.Id] = group;
            GroupList.Add(group);
            // The new group becomes active at once, so wallets created next belong to it.
            ActiveGroupId = group.Id;
            // As in SetActiveGroup: bindings to the old group's wallets are dropped.
            ActorToWallet.Clear();
            ScheduleSave();
            RaiseChanged();
            return group;
        }

        /// <summary>
        /// Unknown, null or empty ids leave the active group and its bindings untouched and return
        /// false. The session group id is accepted, because its group is always in Groups.
        /// </summary>
        public static bool SetActiveGroup(string groupId)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(groupId) || !Groups.ContainsKey(groupId))
                return false;
            ActiveGroupId = groupId;
            ActorToWallet.Clear();
            ScheduleSave();
            RaiseChanged();
            return true;
        }

        public static bool DeleteGroup(string groupId)
        {
            EnsureLoaded();
            // Rejects the session group and any group not marked persistent, so only groups
            // created by CreateGroup or loaded from the file can be deleted.
            if (IsSessionGroup(groupId) || !Groups.TryGetValue(groupId, out var group) || !group.Persistent)
                return false;
            // The ids are collected first because DeleteWallet removes entries from WalletList,
            // which must not change while it is being iterated.
            var removeWallets = new List<string>();
            for (int i = 0; i < WalletList.Count; i++)
            {
                if (WalletList[i].GroupId == groupId)
                    removeWallets.Add(WalletList[i].Id);
            }

            for (int i = 0; i < removeWallets.Count; i++)
                DeleteWallet(removeWallets[i], false);
            Groups.Remove(groupId);
            GroupList.Remove(group);
            // If the deleted group was active, the store falls back to the session group and drops
            // bindings that pointed at the removed wallets.
            if (ActiveGroupId == groupId)
            {
                ActorToWallet.Clear();
                ActiveGroupId = SessionGroupId;
            }

            ScheduleSave();
            RaiseChanged();
            return true;
        }

        public static Wallet CreateWallet(string ownerKey, string displayName, int startingBalance)
        {
            EnsureLoaded();
            // ActiveGroup is null when ActiveGroupId names no existing group, so new wallets
            // always land in a real group.
            if (ActiveGroup == null)
            {
                EnsureSessionGroup();
                ActiveGroupId = SessionGroupId;
            }

            var wallet = new Wallet
            {
                Id = Guid.NewGuid().ToString("N"),
                GroupId = ActiveGroupId,
                OwnerKey = ownerKey ?? string.Empty,
                DisplayName = string.IsNullOrWhiteSpace(displayName) ? "Player" : displayName.Trim(),
                Balance = Mathf.Max(0, startingBalance)
            };
            Wallets[wallet.Id] = wallet;
            WalletList.Add(wallet);
            ScheduleSave();
            RaiseChanged();
            return wallet;
        }

        /// <summary>
        /// With notify false, the caller is responsible for scheduling the save and raising
        /// Changed, as DeleteGroup does.
        /// </summary>
        public static bool DeleteWallet(string walletId, bool notify = true)
        {
            EnsureLoaded();
            if (!Wallets.TryGetValue(walletId, out var wallet))
                return false;
            Wallets.Remove(walletId);
            WalletList.Remove(wallet);
            // The wallet's ledger is discarded together with the wallet.
            Ledgers.Remove(walletId);

            // Actors bound to the wallet are collected first and then removed, because a
            // Dictionary cannot be changed while it is being enumerated.
            var removeActors = new List<int>();
            foreach (var pair in ActorToWallet)
            {
                if (pair.Value == walletId)
                    removeActors.Add(pair.Key);
            }

            for (int i = 0; i < removeActors.Count; i++)
                ActorToWallet.Remove(removeActors[i]);

            if (notify)
            {
                ScheduleSave();
                RaiseChanged();
            }

            return true;
        }

        public static Wallet Get(string walletId)
        {
            EnsureLoaded();
            if (string.IsNullOrEmpty(walletId))
                return null;
            Wallets.TryGetValue(walletId, out var wallet);
            return wallet;
        }

        public static Wallet FindInActiveGroup(string ownerKey)
        {
            EnsureLoaded();
            // Only wallets of the active group are searched, so the same owner key may have
            // separate wallets in other groups.
            if (string.IsNullOrEmpty(ownerKey) || string.IsNullOrEmpty(ActiveGroupId))
                return null;
            for (int i = 0; i < WalletList.Count; i++)
            {
                var wallet = WalletList[i];
                if (wallet.GroupId != ActiveGroupId)
                    continue;
                // Owner keys are compared ordinally, so case must match exactly.
                if (string.Equals(wallet.OwnerKey, ownerKey, StringComparison.Ordinal))
                    return wallet;
            }

            return null;
        }

        public static void BindActor(int actorNumber, string walletId)
        {
            // Ignores actor numbers of zero or below and wallet ids that are not known.
            if (actorNumber <= 0 || string.IsNullOrEmpty(walletId) || !Wallets.ContainsKey(walletId))
                return;
            // Rebinding an actor to the same wallet is a no-op and raises no event.
            if (ActorToWallet.TryGetValue(actorNumber, out var existing) && existing == walletId)
                return;
            ActorToWallet[actorNumber] = walletId;
            RaiseChanged();
        }

        public static void UnbindActor(int actorNumber)
        {
            if (ActorToWallet.Remove(actorNumber))
                RaiseChanged();
        }

        public static Wallet GetBound(int actorNumber)
        {
            if (!ActorToWallet.TryGetValue(actorNumber, out var walletId))
                return null;
            // Goes through Get, so a binding whose wallet has since been deleted yields null.
            return Get(walletId);
        }

        public static bool TryAdjust(string walletId, int delta, out int newBalance)
        {
            newBalance = 0;
            var wallet = Get(walletId);
            if (wallet == null)
                return false;
            // The sum is computed in long so it cannot wrap. Balance 10 with delta -25 gives -15,
            // which is floored to 0; balance int.MaxValue - 5 with delta 10 is capped at
            // int.MaxValue.
            long next = (long)wallet.Balance + delta;
            if (next < 0)
                next = 0;
            if (next > int.MaxValue)
                next = int.MaxValue;
            wallet.Balance = (int)next;
            newBalance = wallet.Balance;
            ScheduleSave();
            RaiseChanged();
            return true;
        }

        public static bool TrySpend(string walletId, int amount, out int newBalance)
        {
            newBalance = 0;
            // A negative amount would raise the balance, so it is refused. Zero passes and still
            // counts as a spend.
            if (amount < 0)
                return false;
            var wallet = Get(walletId);
            // Unlike TryAdjust, an amount larger than the balance fails rather than flooring at 0;
            // balance 30 with amount 50 returns false and leaves 30.
            if (wallet == null || wallet.Balance < amount)
                return false;
            wallet.Balance -= amount;
            newBalance = wallet.Balance;
            ScheduleSave();
            RaiseChanged();
            return true;
        }

        public static bool TryTransfer(string fromId, string toId, int amount, out int fromBalance, out int toBalance)
        {
            fromBalance = 0;
            toBalance = 0;
            // Zero, negative and self transfers are refused before any lookup.
            if (amount <= 0 || fromId == toId)
                return false;
            var from = Get(fromId);
            var to = Get(toId);
            if (from == null || to == null || from.Balance < amount)
                return false;
            from.Balance -= amount;
            // The receiving side is summed in long and capped at int.MaxValue; the sender side
            // cannot go negative because its balance was checked above.
            long next = (long)to.Balance + amount;
            to.Balance = next > int.MaxValue ? int.MaxValue : (int)next;
            fromBalance = from.Balance;
            toBalance = to.Balance;
            ScheduleSave();
            RaiseChanged();
            return true;
        }

        public static int GiveAllInActiveGroup(int amount)
        {
            EnsureLoaded();
            // A zero amount returns 0 and changes nothing. Negative amounts take money away, with
            // each balance floored at 0.
            if (amount == 0 || string.IsNullOrEmpty(ActiveGroupId))
                return 0;
            int count = 0;
            for (int i = 0; i < WalletList.Count; i++)
            {
                var wallet = WalletList[i];
                if (wallet.GroupId != ActiveGroupId)
                    continue;
                long next = (long)wallet.Balance + amount;
                if (next < 0)
                    next = 0;
                if (next > int.MaxValue)
                    next = int.MaxValue;
                wallet.Balance = (int)next;
                // Every wallet in the active group is counted, even one whose balance stayed the
                // same because it was already at a limit.
                count++;
            }
            if (count > 0)
            {
                ScheduleSave();
                RaiseChanged();
            }

            return count;
        }

        public static string OwnerKey(Player player)
        {
            if (player == null)
                return "local";
            // The "id:" and "nick:" prefixes keep the two kinds of key apart, so a nickname can
            // never match a user id. A null player maps to "local".
            if (!string.IsNullOrEmpty(player.UserId))
                return "id:" + player.UserId;
            // Stable Steam/lobby name across restarts (ActorNumber changes each time).
            string nick = string.IsNullOrEmpty(player.NickName) ? "player" : player.NickName.Trim();
            return "nick:" + nick;
        }

        public static string DisplayName(Player player)
        {
            if (player == null)
                return "Player";
            if (!string.IsNullOrEmpty(player.NickName))
                return player.NickName;
            // Falls back to the actor number, for example "Player 3".
            return "Player " + player.ActorNumber;
        }

        /// <summary>
        /// The wallet id is not checked against known wallets, so entries for unknown ids are kept
        /// in memory, but SaveNow skips them because Get finds no wallet.
        /// </summary>
        public static void Record(string walletId, byte kind, int amount, string otherName, string note, string itemName)
        {
            if (string.IsNullOrEmpty(walletId))
                return;
            List<LedgerEntry> list;
            if (!Ledgers.TryGetValue(walletId, out list))
            {
                list = new List<LedgerEntry>(MaxLedger);
                Ledgers[walletId] = list;
            }

            list.Add(new LedgerEntry
            {
                Kind = kind,
                Amount = amount,
                OtherName = otherName ?? string.Empty,
                Note = note ?? string.Empty,
                ItemName = itemName ?? string.Empty
            });
            // Entries are appended oldest first, so removing index 0 drops the oldest; adding a
            // 41st entry leaves entries 2 to 41.
            while (list.Count > MaxLedger)
                list.RemoveAt(0);
            // Changes a save but raises no Changed event.
            ScheduleSave();
        }

        public static List<LedgerEntry> Recent(string walletId, int max)
        {
            var result = new List<LedgerEntry>();
            List<LedgerEntry> list;
            if (string.IsNullOrEmpty(walletId) || !Ledgers.TryGetValue(walletId, out list) || list == null)
                return result;
            // Returns the newest max entries, oldest first. With 40 entries and max 5, start is
            // 35, so entries 35 to 39 are returned. A max of zero or less gives an empty list.
            int start = Math.Max(0, list.Count - max);
            for (int i = start; i < list.Count; i++)
                result.Add(list[i]);
            return result;
        }

        /// <summary>
        /// Groups includes the session group; GroupList holds only persistent groups in file order,
        /// and WalletList keeps wallet order for saving and for the group scans.
        /// </summary>
        private static readonly Dictionary<string, WalletGroup> Groups = new Dictionary<string, WalletGroup>(StringComparer.Ordinal);
        private static readonly Dictionary<string, Wallet> Wallets = new Dictionary<string, Wallet>(StringComparer.Ordinal);
        /// <summary>
        /// Photon actor number mapped to wallet id. Never saved, and cleared whenever the active
        /// group changes.
        /// </summary>
        private static readonly Dictionary<int, string> ActorToWallet = new Dictionary<int, string>();
        private static readonly Dictionary<string, List<LedgerEntry>> Ledgers = new Dictionary<string, List<LedgerEntry>>(StringComparer.Ordinal);
        private static readonly List<WalletGroup> GroupList = new List<WalletGroup>();
        private static readonly List<Wallet> WalletList = new List<Wallet>();
        /// <summary>
        /// Unscaled time at which Tick should save; -1 means no save is pending.
        /// </summary>
        private static float _saveAt = -1f;

        private static void ScheduleSave()
        {
            _saveAt = Time.unscaledTime + 0.35f;
        }
        private static void RaiseChanged()
        {
            if (Changed != null)
                Changed();
        }

        private static void LoadFromDisk()
        {
            // Everything is cleared first so that the in-memory state comes only from the file; a
            // missing file leaves an empty store.
            Groups.Clear();
            Wallets.Clear();
            Ledgers.Clear();
            GroupList.Clear();
            WalletList.Clear();
            SessionGroup = null;
            ActiveGroupId = null;
            string path = FilePath;
            if (!File.Exists(path))
                return;
            try
            {
                string[] lines = File.ReadAllLines(path);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i];
                    // Blank lines and the header, which SaveNow writes as "SSS1", are skipped.
                    // Lines with an unknown prefix are ignored.
                    if (string.IsNullOrWhiteSpace(line) || line.StartsWith("SSS", StringComparison.Ordinal))
                        continue;
                    if (line.StartsWith("ACTIVE ", StringComparison.Ordinal))
                    {
                        // 7 is the length of "ACTIVE ". A stored session id is ignored, because
                        // the session group does not survive a restart.
                        string activeId = line.Substring(7).Trim();
                        if (!IsSessionGroup(activeId))
                            ActiveGroupId = activeId;
                    }
                    else if (line.StartsWith("GROUP ", StringComparison.Ordinal))
                    {
                        // Splitting into at most 2 parts means any further '|' would stay in the
                        // name, though Escape turns '|' into \p when saving.
                        string[] p = Split(line.Substring(6), 2);
                        if (p.Length >= 2 && !IsSessionGroup(p[0]))
                        {
                            var group = new WalletGroup { Id = p[0], Name = Unescape(p[1]), Persistent = true };
                            Groups[group.Id] = group;
                            GroupList.Add(group);
                        }
                    }
                    else if (line.StartsWith("WALLET ", StringComparison.Ordinal))
                    {
                        string[] p = Split(line.Substring(7), 5);
                        if (p.Length >= 5)
                        {
                            int bal;
                            // A balance that does not parse leaves bal at 0, and negative values
                            // are floored at 0 below.
                            int.TryParse(p[4], NumberStyles.Integer, CultureInfo.InvariantCulture, out bal);
                            var wallet = new Wallet
                            {
                                Id = p[0],
                                GroupId = p[1],
                                OwnerKey = Unescape(p[2]),
                                DisplayName = Unescape(p[3]),
                                Balance = Math.Max(0, bal)
                            };
                            Wallets[wallet.Id] = wallet;
                            WalletList.Add(wallet);
                        }
                    }
                    else if (line.StartsWith("LEDGER ", StringComparison.Ordinal))
                    {
                        // Fields are wallet id, kind, amount, other name, note and item name, in
                        // the order SaveNow writes them.
                        string[] p = Split(line.Substring(7), 6);
                        if (p.Length >= 6)
                        {
                            byte kind;
                            byte.TryParse(p[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out kind);
                            int amt;
                            int.TryParse(p[2], NumberStyles.Integer, CultureInfo.InvariantCulture, out amt);
                            // Loading through Record applies the 40-entry cap per wallet and also
                            // schedules a save.
                            Record(p[0], kind, amt, Unescape(p[3]), Unescape(p[4]), Unescape(p[5]));
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The file is kept as it is: nothing is saved over it after a failed load.
                _loadFailed = true;
                // Reached for I/O errors while reading; entries parsed before the error stay
                // loaded.
                Plugin.LogError("Failed to load wallets: " + ex.Message);
            }
        }

        public static void SaveNow()
        {
            // After a failed load, the in-memory state may be incomplete, so writing it would
            // replace the file's contents.
            if (_loadFailed)
                return;
            try
            {
                string path = FilePath;
                string dir = Path.GetDirectoryName(path);
                if (!string.IsNullOrEmpty(dir))
                    Directory.CreateDirectory(dir);

                var sb = new StringBuilder(512 + WalletList.Count * 80);
                sb.AppendLine("SSS1");
                // The active id is written only for a persistent group, so after a restart the
                // store falls back to the session group when this line is absent.
                if (ActiveIsPersistent)
                    sb.Append("ACTIVE ").Append(ActiveGroupId).Append('\n');
                for (int i = 0; i < GroupList.Count; i++)
                {
                    var group = GroupList[i];
                    if (group == null || !group.Persistent)
                        continue;
                    sb.Append("GROUP ").Append(group.Id).Append('|').Append(Escape(group.Name)).Append('\n');
                }

                for (int i = 0; i < WalletList.Count; i++)
                {
                    var wallet = WalletList[i];
                    if (wallet == null || !GroupIsPersistent(wallet.GroupId))
                        continue;
                    sb.Append("WALLET ")
                        .Append(wallet.Id).Append('|')
                        .Append(wallet.GroupId).Append('|')
                        .Append(Escape(wallet.OwnerKey)).Append('|')
                        .Append(Escape(wallet.DisplayName)).Append('|')
                        .Append(wallet.Balance.ToString(CultureInfo.InvariantCulture))
                        .Append('\n');
                }

                // Ledgers are written only for wallets that still exist in a persistent group.
                foreach (var ledgerPair in Ledgers)
                {
                    var wallet = Get(ledgerPair.Key);
                    if (wallet == null || !GroupIsPersistent(wallet.GroupId))
                        continue;
                    var list = ledgerPair.Value;
                    if (list == null)
                        continue;
                    for (int i = 0; i < list.Count; i++)
                    {
                        var entry = list[i];
                        sb.Append("LEDGER ")
                            .Append(ledgerPair.Key).Append('|')
                            .Append(entry.Kind.ToString(CultureInfo.InvariantCulture)).Append('|')
                            .Append(entry.Amount.ToString(CultureInfo.InvariantCulture)).Append('|')
                            .Append(Escape(entry.OtherName)).Append('|')
                            .Append(Escape(entry.Note)).Append('|')
                            .Append(Escape(entry.ItemName))
                            .Append('\n');
                    }
                }

                // The full text goes to a temporary file first, so the real file is changed only
                // once the write has succeeded.
                string temp = path + ".tmp";
                File.WriteAllText(temp, sb.ToString(), Encoding.UTF8);
                if (File.Exists(path))
                    File.Replace(temp, path, path + ".bak");
                else
                    File.Move(temp, path);
                // The backup is removed afterwards; a failure to delete it is ignored so that a
                // completed save is not reported as failed.
                try { File.Delete(path + ".bak"); } catch { }
            }
            catch (Exception ex)
            {
                Plugin.LogError("Failed to save wallets: " + ex.Message);
            }
        }

        /// <summary>
        /// The count caps how many parts are produced; the last part keeps any remaining '|'
        /// characters.
        /// </summary>
        private static string[] Split(string value, int count)
        {
            return value.Split(new[] { '|' }, count);
        }

        private static string Escape(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // The backslash must be escaped first; otherwise the backslashes added for '|' and
            // newlines would be doubled too. For example, a|b\c becomes a\pb\\c.
            return value.Replace("\\", "\\\\").Replace("|", "\\p").Replace("\n", "\\n");
        }

        private static string Unescape(string value)
        {
            if (string.IsNullOrEmpty(value))
                return string.Empty;
            // One pass, left to right, so an escaped backslash before 'n' or 'p' stays a backslash.
            var sb = new StringBuilder(value.Length);
            for (int i = 0; i < value.Length; i++)
            {
                char c = value[i];
                // A backslash followed by any other character yields that character, and a lone
                // trailing backslash is kept as it is.
                if (c == '\\' && i + 1 < value.Length)
                {
                    c = value[++i];
                    c = c == 'n' ? '\n' : c == 'p' ? '|' : c;
                }
                sb.Append(c);
            }
            return sb.ToString();
        }
    }
}
