/*
 * Runs the built Bet.dll under dotnet in a fresh temp folder that holds an account file and, when
 * given, a bet file, then checks the exit code, the lines of out.txt, the files under log and the
 * console text. The expected numbers come from the stub client, which subtracts each bought amount
 * from the account file's balance and one from its remaining count.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using Xunit;

namespace RateBusterBet.Tests
{
    //ビルドしたプログラムを一時フォルダで実行し、終了コード・出力ファイル・ログを確かめる
    public class BetTests
    {
        /// <summary>
        /// Each is 18 flag characters: Empty sets none and Uma1 sets only the first, so either can
        /// fill one selection field of a record.
        /// </summary>
        const string Empty = "000000000000000000";
        const string Uma1 = "100000000000000000";

        static string Account(object balance)
        {
            // Eight lines in the stub's account order; balance is an object so a test can write a
            // value that is not a number, such as "abc".
            return $"inet0001\n12345678\n1234\n5678\n{balance}\n0\n0\n1000\n";
        }

        //通常投票の72文字レコード（金額は100円単位）
        static string BetRecord(int kingaku)
        {
            // 10 + 1 + 3×18 + 5 + 2 = 72 characters; BetRecord(10) ends "0001000".
            return "0121305111" + "1" + Uma1 + Empty + Empty + kingaku.ToString("00000") + "00";
        }

        //WIN5の107文字レコード
        static string Win5Record(string race5, int kingaku)
        {
            // 11 + 5×18 + 4 + 2 = 107 characters; race5 fills the fifth selection field, so
            // passing Empty leaves that field without a flag.
            return "01213000000" + Uma1 + "110000000000000000" + Uma1 + Uma1 + race5 + kingaku.ToString("0000") + "00";
        }

        class Run
        {
            public int ExitCode;
            public string Console;
            public string Dir;
            /// <summary>
            /// Output and Log read the files only when accessed, so Output throws if out.txt was
            /// never written; failure tests check File.Exists instead.
            /// </summary>
            public string[] Output { get { return File.ReadAllLines(Path.Combine(Dir, "out.txt")); } }
            /// <summary>
            /// All files under log are joined into one string, so Contains finds text whichever log
            /// file holds it.
            /// </summary>
            public string Log { get { return string.Concat(Directory.GetFiles(Path.Combine(Dir, "log")).Select(File.ReadAllText)); } }
        }

        static Run Start(string betString, object balance, params string[] args)
        {
            // A new folder per run keeps each test's account file and output apart.
            var dir = Directory.CreateTempSubdirectory().FullName;
            File.WriteAllText(Path.Combine(dir, "ipat-account.txt"), Account(balance));
            if (betString != null)
                File.WriteAllText(Path.Combine(dir, "bets.txt"), betString);
            // The working directory is the temp folder, so the relative names ipat-account.txt,
            // bets.txt and out.txt resolve there.
            var info = new ProcessStartInfo("dotnet") { WorkingDirectory = dir, RedirectStandardOutput = true, StandardOutputEncoding = Encoding.UTF8 };
            info.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Bet.dll"));
            foreach (var arg in args)
                info.ArgumentList.Add(arg);
            using (var process = Process.Start(info))
            {
                // Standard output is read to its end before WaitForExit, so a full output pipe
                // cannot stall the child.
                var console = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return new Run { ExitCode = process.ExitCode, Console = console, Dir = dir };
            }
        }

        /// <summary>
        /// Passes the same credentials as Account; any anshono other than "5678" fails login, and
        /// balance mode takes no bet file argument.
        /// </summary>
        static Run Start(string mode, string betString, int balance = 100000, string anshono = "5678")
        {
            if (mode == "balance")
                return Start(betString, balance, mode, "inet0001", "12345678", "1234", anshono, "out.txt");
            return Start(betString, balance, mode, "inet0001", "12345678", "1234", anshono, "bets.txt", "out.txt");
        }

        [Fact]
        public void BetBuysEveryRecord()
        {
            var run = Start("bet", BetRecord(10) + BetRecord(2));
            Assert.Equal(0, run.ExitCode);
            // Amounts 10 + 2 units give 1200 yen; count 1000 − 2 = 998; balance 100000 − 1200 =
            // 98800.
            Assert.Equal(new[] { "1200", "998", "98800" }, run.Output);
            Assert.Contains("購入件数: 2件 購入金額: 1200円", run.Log);
        }

        [Fact]
        public void Win5BetBuysEveryRecord()
        {
            var run = Start("win5bet", Win5Record(Uma1, 1) + Win5Record(Uma1, 3));
            Assert.Equal(0, run.ExitCode);
            // 1 + 3 units give 400 yen; 1000 − 2 = 998; 100000 − 400 = 99600.
            Assert.Equal(new[] { "400", "998", "99600" }, run.Output);
            Assert.Contains("Win5Bet-投票完了 購入件数: 2件 購入金額: 400円", run.Log);
        }

        [Fact]
        public void BalanceWritesTheAccount()
        {
            var run = Start("balance", null, 54321);
            Assert.Equal(0, run.ExitCode);
            // The four lines match the account file's balance, day purchase, day payout and
            // remaining count.
            Assert.Equal(new[] { "54321", "0", "0", "1000" }, run.Output);
            Assert.True(Directory.Exists(Path.Combine(run.Dir, "log")));

            //口座ファイルが読めず照会が例外になったときは成功にしない
            var broken = Start(null, "abc", "balance", "inet0001", "12345678", "1234", "5678", "out.txt");
            Assert.Equal(3, broken.ExitCode);
            Assert.False(File.Exists(Path.Combine(broken.Dir, "out.txt")));
        }

        /// <summary>
        /// 255 covers a missing or unknown mode and too few arguments; 254 is a bet file that does
        /// not exist.
        /// </summary>
        [Theory]
        [InlineData(255)]
        [InlineData(255, "toto")]
        [InlineData(255, "bet", "inet0001", "12345678", "1234")]
        [InlineData(255, "bet", "inet0001", "12345678", "1234", "5678", "bets.txt")]
        [InlineData(255, "balance", "inet0001", "12345678", "1234", "5678")]
        [InlineData(254, "bet", "inet0001", "12345678", "1234", "5678", "none.txt", "out.txt")]
        public void ArgumentErrors(int expected, params string[] args)
        {
            // No bets.txt is written, so the case naming bets.txt still fails only on the missing
            // out.txt argument.
            var run = Start(null, 100000, args);
            Assert.Equal(expected, run.ExitCode);
            Assert.False(File.Exists(Path.Combine(run.Dir, "out.txt")));
        }

        [Fact]
        public void LoginRefusedWritesNoOutput()
        {
            // "0000" differs from the fourth account line "5678", so login fails.
            var run = Start("bet", BetRecord(1), 100000, "0000");
            Assert.Equal(1, run.ExitCode);
            Assert.Contains("ログインに失敗しました", run.Console);
            Assert.False(File.Exists(Path.Combine(run.Dir, "out.txt")));
        }

        [Theory]
        [InlineData("bet", "cut")]
        [InlineData("bet", "zero")]
        [InlineData("win5bet", "nohorse")]
        [InlineData("win5bet", "empty")]
        public void UnparsableBetStringExits2(string mode, string kind)
        {
            string betString;
            // cut adds a 40-character fragment so the length is not a whole number of records;
            // zero has an amount of 0; nohorse leaves the fifth field empty; empty holds no
            // record.
            if (kind == "cut")
                betString = BetRecord(1) + BetRecord(1).Substring(0, 40);
            else if (kind == "zero")
                betString = BetRecord(1) + BetRecord(0);
            else if (kind == "nohorse")
                betString = Win5Record(Uma1, 1) + Win5Record(Empty, 1);
            else
                betString = "";
            var run = Start(mode, betString);
            Assert.Equal(2, run.ExitCode);
            Assert.False(File.Exists(Path.Combine(run.Dir, "out.txt")));
        }

        [Fact]
        public void PartlyRefusedBatchCountsOnlyWhatWasBought()
        {
            // Balance 1000: the first record costs 1000 and leaves 0, so the second (200) is
            // refused; count 1000 − 1 = 999.
            var run = Start("bet", BetRecord(10) + BetRecord(2), 1000);
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(new[] { "1000", "999", "0" }, run.Output);
            Assert.Contains("(一部失敗)", run.Log);
            Assert.Contains("購入結果フラグ: 01", run.Log);
        }

        [Fact]
        public void MoreThan255RecordsGoInTwoBatches()
        {
            // 256 units give 25600; 1000 − 256 = 744; 100000 − 25600 = 74400; the log shows
            // batches of 255 and 1.
            var run = Start("bet", string.Concat(Enumerable.Repeat(BetRecord(1), 256)));
            Assert.Equal(0, run.ExitCode);
            Assert.Equal(new[] { "25600", "744", "74400" }, run.Output);
            Assert.Contains("購入件数: 255件", run.Log);
            Assert.Contains("購入件数: 1件", run.Log);
        }
    }
}
