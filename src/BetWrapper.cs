/*
 * Wraps an IPATClient session for three jobs: placing ordinary bets, placing Win5 bets, and
 * reading account figures. Bet and Win5Bet first parse the whole fixed-width bet string into
 * records through EnumBet or EnumWin5Bet, where GetUmabanArray turns each 18-character flag field
 * into numbers. They then send the records in batches, each through a fresh client that logs in
 * before betting. Results build up in shared fields: flags in ResultFlags, the summed amount in
 * KounyuKingaku, and balance figures from the latest response. AddLog collects timestamped lines
 * that WriteLog saves later, and each public operation reports its outcome as an int status code.
 */
using FullCombo.IPAT;
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Linq;

namespace RateBusterBet
{
    public class BetWrapper
    {
        /// <summary>
        /// Built once in the constructor and reused for every client, so all batches and queries
        /// use the same credentials.
        /// </summary>
        private IPATSetting _setting;
        private int _kounyuKingaku;
        private int _balance;
        private int _reminderBetCount;
        private int _dayHaraimodosi;
        private int _dayPurchase;
        /// <summary>
        /// Cleared at the start of Bet and Win5Bet, then appended to: true or false per finished
        /// bet, or a run of false for every record from the failing batch onward.
        /// </summary>
        private List<bool> _resultFlags = new List<bool>();
        /// <summary>
        /// Only ever appended to through AddLog and never cleared, so one instance's log spans all
        /// of its calls.
        /// </summary>
        private List<string> _logs = new List<string>();

        public List<bool> ResultFlags { get { return _resultFlags; } }
        public IEnumerable<string> Logs { get { return _logs; } }
        public int KounyuKingaku { get { return _kounyuKingaku; } }

        //内部処理用コンストラクタ
        public BetWrapper(string inetid, string kanyushano, string parsno, string anshono)
        {
            // Only copies the four arguments into the setting; no connection is made until an
            // operation runs.
            _setting = new IPATSetting { Id = kanyushano, INETID = inetid, Pars = parsno, Password = anshono };
        }

        //ログを書き出す
        public void WriteLog(string directory = "", string fileName = null)
        {
            // An empty directory skips creation, and Path.Combine then yields just the file name,
            // resolved against the current working directory.
            if (!string.IsNullOrEmpty(directory) && !Directory.Exists(directory))
                Directory.CreateDirectory(directory);

            if (string.IsNullOrWhiteSpace(fileName))
            {
                // The default name has one-second resolution, so two writes within the same second
                // target the same file.
                fileName = $"log{DateTime.Now:yyyyMMddHHmmss}.log";
            }

            var path = Path.Combine(directory, fileName);

            try
            {
                // An existing file of the same name is truncated and replaced by this run's log.
                using (var stream = new FileStream(path, FileMode.Create, FileAccess.ReadWrite))
                using (var writer = new StreamWriter(stream))
                {
                    foreach (var item in _logs)
                        writer.WriteLine(item);
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
                // Write errors are printed and swallowed, so a caller cannot tell whether the log
                // was saved.
                Console.WriteLine(ex.Message);
            }
        }

        //通常投票
        public int Bet(string betString)
        {
            IPATBetData[] bets;
            try
            {
                // ToArray forces the lazy iterator inside this try, so a short record or an
                // unparsable digit surfaces here as code 2 before anything is sent.
                bets = EnumBet(betString).ToArray();
            }
            catch
            {
                AddLog($"Bet-買い目文字列の解釈に失敗({betString})");
                return 2;
            }

            int index = 0;
            // At most 255 records go to each client; 600 records, for example, are sent as batches
            // of 255, 255 and 90, starting at index 0, 255 and 510.
            int batchSize = 255;
            _resultFlags.Clear();
            // Reset on each call so the total covers only this run's accepted bets, summed across
            // all batches.
            _kounyuKingaku = 0;

            var total = bets.Length;
            while (index < bets.Length)
            {
                // Waits 4000 ms between batches but not before the first.
                if (index > 0)
                    Thread.Sleep(4000);
                var parts = bets.Skip(index).Take(batchSize);
                // A new client per batch means each batch logs in again with the same setting.
                var client = new IPATClient(_setting);
                try
                {
                    foreach (var bet in parts)
                        client.AddBet(bet);
                }
                catch 
                {
                    // On failure one false flag is added for each record not yet flagged, so the
                    // flag count matches the record count.
                    for (int i = index; i < total; i++)
                        _resultFlags.Add(false);
                    AddLog($"Bet-買い目文字列の解釈に失敗({betString})");
                    return 2;
                }

                try
                {
                    // Wait() blocks on the async call; any exception it raises falls to the catch
                    // below and returns code 3.
                    client.LoginAsync().Wait();
                    // A non-blank Error after login is the failure signal; any earlier batches
                    // have already been placed when this returns 1.
                    if (!string.IsNullOrWhiteSpace(client.Error))
                    {
                        for (int i = index; i < total; i++)
                            _resultFlags.Add(false);
                        AddLog($"Bet-ログインに失敗");
                        return 1;
                    }

                    client.BetAsync().Wait();
                    // Any erc other than "000" ends the whole run with 3 without reading
                    // FinishedBets.
                    if (client.Response.erc != "000")
                    {
                        for (int i = index; i < total; i++)
                            _resultFlags.Add(false);
                        AddLog($"Bet-投票に失敗({client.Error})");
                        return 3;
                    }
                    // Overwritten by each batch, so after several batches these hold the last
                    // response's values.
                    _balance = client.Response?.Balance ?? 0;
                    _reminderBetCount = client.Response?.RemaindarBetCount ?? 0;
                    string flags = "";
                    var isError = false;
                    var kingaku = 0;
                    // Builds one flag character per finished bet, "0" for success and "1" for
                    // failure; a batch with a failed bet does not stop the run and the method can
                    // still return 0, so callers must inspect ResultFlags to find partial
                    // failures.
                    foreach (var item in client.FinishedBets)
                    {
                        if (item.IsSucceeded)
                        {
                            _resultFlags.Add(true);
                            _kounyuKingaku += item.TotalAmount;
                            kingaku += item.TotalAmount;
                            flags += "0";
                        }
                        else
                        {
                            _resultFlags.Add(false);
                            flags += "1";
                            isError = true;
                        }
                    }
                    AddLog($"Bet-投票完了{(isError ? "(一部失敗)" : "")} 購入件数: {client.FinishedBets.Count()}件 購入金額: {kingaku}円 購入可能金額: {client.Response.Balance}円 購入可能件数: {client.Response.RemaindarBetCount}件 購入結果フラグ: {flags}");
                }
                catch
                {
                    // This path adds no flags for the remaining records.
                    AddLog($"Bet-投票に失敗({client.Error}):{betString}");
                    return 3;
                }

                index += batchSize;
            }
            return 0;
        }

        //Win5投票
        public int Win5Bet(string betString)
        {
            IPATWIN5BetData[] bets;
            DateTime date;
            try
            {
                bets= EnumWin5Bet(betString).ToArray();
                // The date for the whole jackpot request is read from the first record only, with
                // the current year; a missing or unreadable date is a parse failure.
                date = new DateTime(DateTime.Today.Year, int.Parse(betString.Substring(1, 2)), int.Parse(betString.Substring(3, 2)));
            }
            catch
            {
                AddLog($"Win5Bet-買い目文字列の解釈に失敗({betString})");
                return 2;
            }

            int index = 0;
            // Win5 batches are capped at 50 records, so 120 records go as 50, 50 and 20.
            int batchSize = 50;
            _resultFlags.Clear();
            _kounyuKingaku = 0;
            var total = bets.Length;
            while (index < bets.Length)
            {
                if (index > 0)
                    Thread.Sleep(4000);
                var parts = bets.Skip(index).Take(batchSize);
                var client = new IPATClient(_setting);
                try
                {
                    foreach (var bet in parts)
                        client.AddBet(bet);
                }
                catch
                {
                    for (int i = index; i < bets.Length; i++)
                        _resultFlags.Add(false);
                    AddLog($"Win5Bet-買い目文字列の解釈に失敗({betString})");
                    return 2;
                }

                try
                {
                    client.LoginAsync().Wait();
                    if (!string.IsNullOrWhiteSpace(client.Error))
                    {
                        for (int i = index; i < total; i++)
                            _resultFlags.Add(false);
                        AddLog("Win5Bet-ログイン失敗");
                        return 1;
                    }

                    // The single date parsed from the first record is passed for every batch.
                    client.Win5BetAsync(date).Wait();
                    if (client.Response.erc != "000")
                    {
                        for (int i = index; i < total; i++)
                            _resultFlags.Add(false);
                        AddLog($"Win5Bet-投票に失敗({client.Error}):{betString}");
                        return 3;
                    }
                    _balance = client.Response?.Balance ?? 0;
                    _reminderBetCount = client.Response?.RemaindarBetCount ?? 0;
                    string flags = "";
                    var isError = false;
                    var kingaku = 0;
                    foreach (var item in client.FinishedBets)
                    {
                        if (item.IsSucceeded)
                        {
                            _resultFlags.Add(true);
                            _kounyuKingaku += item.TotalAmount;
                            kingaku += item.TotalAmount;
                            flags += "0";
                        }
                        else
                        {
                            _resultFlags.Add(false);
                            flags += "1";
                            isError = true;
                        }
                    }
                    AddLog($"Win5Bet-投票完了{(isError ? "(一部失敗)" : "")} 購入件数: {client.FinishedBets.Count()}件 購入金額: {kingaku}円 購入可能金額: {client.Response.Balance}円 購入可能件数: {client.Response.RemaindarBetCount}件 購入結果フラグ: {flags}");
                }
                catch
                {
                    AddLog($"Win5Bet-投票に失敗({client.Error})");
                    return 3;
                }

                index += batchSize;
            }
            return 0;
        }

        //口座情報照会
        public int GetBalance()
        {
            // Returns 0 on success, 1 when login sets Error, 3 when the account query sets Error,
            // and 9 for any exception; the fields are updated only on 0.
            try
            {
                var client = new IPATClient(_setting);
                client.LoginAsync().Wait();
                // Prints Error before the check, even when it is empty.
                Console.WriteLine(client.Error);
                if (!string.IsNullOrWhiteSpace(client.Error))
                    return 1;

                client.GetAccountDataAsync().Wait();
                if (!string.IsNullOrWhiteSpace(client.Error))
                    return 3;

                // A null Response leaves each figure at 0 instead of throwing.
                _balance = client.Response?.Balance ?? 0;
                _reminderBetCount = client.Response?.RemaindarBetCount ?? 0;
                _dayHaraimodosi = client.Response?.DayHaraimodosi ?? 0;
                _dayPurchase = client.Response?.DayPurchase ?? 0;
                return 0;
            }
            catch
            {
                return 9;
            }
        }

        public int Balance { get { return _balance; } }
        public int ReminderBetCount { get { return _reminderBetCount; } }
        public int DayHaraimodosi { get { return _dayHaraimodosi; } }
        public int DayPurchase { get { return _dayPurchase; } }

        #region メソッド
        /// <summary>
        /// Splits betString into 72-character records and yields one IPATBetData each, lazily.
        /// Positions 1–2 hold the month and 3–4 the day, with the year taken from the clock. Then
        /// come 5–6 jyoCode, 7–8 r, 9 type1, 10 type2, three 18-flag fields at 11, 29 and 47, a
        /// 5-digit kingaku at 65, and position 71 for timebar. A trailing fragment shorter than 72
        /// makes Substring throw.
        /// </summary>
        private IEnumerable<IPATBetData> EnumBet(string betString)
        {
            int i = 0;
            while (betString.Length > (i * 72))
            {
                var bet = betString.Substring(i * 72, 72);
                var jyoCode = bet.Substring(5, 2);
                DateTime date = new DateTime(DateTime.Now.Year, int.Parse(bet.Substring(1, 2)), int.Parse(bet.Substring(3, 2)));
                int r = int.Parse(bet.Substring(7, 2));
                int type1 = int.Parse(bet.Substring(9, 1));
                int type2 = int.Parse(bet.Substring(10, 1));
                int kingaku = int.Parse(bet.Substring(65, 5));
                int[] umabans1 = GetUmabanArray(bet.Substring(11, 18)).ToArray();
                int[] umabans2 = GetUmabanArray(bet.Substring(29, 18)).ToArray();
                int[] umabans3 = GetUmabanArray(bet.Substring(47, 18)).ToArray();
                // With type1 0 and type2 3, 4 or 5, only the first marked number of fields one and
                // two is kept: fields "1000…" and "0010…" give {1, 3}. Type2 7 does the same
                // across all three fields. If a needed field has no marks, indexing [0] throws,
                // which callers report as a parse failure.
                if (type1 == 0)
                {
                    if (type2 == 3 || type2 == 4 || type2 == 5)
                    {
                        umabans1 = new[] { umabans1[0], umabans2[0] };
                    }
                    else if (type2 == 7)
                    {
                        umabans1 = new[] { umabans1[0], umabans2[0], umabans3[0] };
                    }
                }
                else if (type1 == 3 || type1 == 4 || type1 == 5)
                {
                    umabans2 = umabans3;
                }
                else if (type1 == 6 && type2 == 7)
                {
                    umabans1 = new[] { umabans1[0], umabans2[0] };
                    umabans2 = umabans3;
                }
                // Empty groups are passed as null rather than as empty arrays.
                if (umabans1.Length == 0)
                    umabans1 = null;
                if (umabans2.Length == 0)
                    umabans2 = null;
                if (umabans3.Length == 0)
                    umabans3 = null;
                // Only the character '1' sets timebar; any other character clears it.
                var timebar = bet[71] == '1';
                yield return new IPATBetData(jyoCode, r, date, type1, type2, kingaku, umabans1, umabans2, umabans3, timebar);
                ++i;
            }
        }

        /// <summary>
        /// Slices the string into 107-character records: five 18-flag fields from position 11 to
        /// 100, one per race, and a 4-digit kingaku at 101. Positions 0–10 are not read here, since
        /// the date comes from the first record in Win5Bet.
        /// </summary>
        private IEnumerable<IPATWIN5BetData> EnumWin5Bet(string betString)
        {
            int i = 0;
            while (betString.Length > (i * 107))
            {
                var bet = betString.Substring(i * 107, 107);
                var umaArray1 = GetUmabanArray(bet.Substring(11, 18)).ToArray();
                var umaArray2 = GetUmabanArray(bet.Substring(29, 18)).ToArray();
                var umaArray3 = GetUmabanArray(bet.Substring(47, 18)).ToArray();
                var umaArray4 = GetUmabanArray(bet.Substring(65, 18)).ToArray();
                var umaArray5 = GetUmabanArray(bet.Substring(83, 18)).ToArray();
                int kingaku;
                // A blank or non-numeric amount throws so that the caller's catch reports code 2.
                if (!int.TryParse(bet.Substring(101, 4), out kingaku))
                    throw new ArgumentException("金額のパースに失敗しました");
                // Every race must have at least one marked number, or the whole string is
                // rejected.
                if (umaArray1.Length == 0 || umaArray2.Length == 0 || umaArray3.Length == 0 || umaArray4.Length == 0 || umaArray5.Length == 0)
                    throw new ArgumentException("馬番が選択されていないレースがあります");
                yield return new IPATWIN5BetData(umaArray1, umaArray2, umaArray3, umaArray4, umaArray5, kingaku);
                ++i;
            }
        }

        /// <summary>
        /// Maps each '1' to its 1-based position and skips every other character:
        /// "010010000000000000" yields 2 and 5.
        /// </summary>
        private IEnumerable<int> GetUmabanArray(string umabanFlag)
        {
            var i = 1;
            foreach (var item in umabanFlag)
            {
                if (item == '1')
                    yield return i;
                ++i;
            }
        }

        private void AddLog(string log)
        {
            // Each entry is prefixed with a yyyyMMddHHmmss timestamp and a colon.
            _logs.Add($"{DateTime.Now:yyyyMMddHHmmss}:{log}");

        }
        #endregion
    }
}
