/*
 * Command-line entry point that validates arguments, runs one BetWrapper operation and turns its
 * status into the process exit code. The first argument picks the mode case-insensitively, and
 * four credential arguments follow. The bet modes then take a bet file and an output file, while
 * balance takes only an output file. The bet file's entire text becomes the bet string, result
 * figures are written to the output file only when the operation returns 0, and in most paths the
 * wrapper's log is saved under a "log" folder before exit.
 */
using System;
using System.IO;

namespace RateBusterBet
{
    class Program
    {
        /// <summary>
        /// Exit codes are 255 for bad arguments, 254 for a missing bet file, 253 when the output
        /// file cannot be written, and otherwise 0–4 mapped from the operation's status.
        /// </summary>
        static int Main(string[] args)
        {

            //args mode[bet | win5bet | balance], inetid, kanyushano, parsno, anshono, file, output
            //金額取得/balance

            if (args.Length == 0)
            {
                Console.WriteLine("モード[Bet | Win5Bet | Balance]を指定してください");
                return 255;
            }

            var mode = args[0].ToLower();
            if (mode != "bet" && mode != "win5bet" && mode != "balance")
            {
                Console.WriteLine("モード[Bet | Win5Bet | Balance]を指定してください");
                return 255;
            }

            // Checked before the mode-specific length check, so balance needs six arguments and
            // the bet modes need seven.
            if (args.Length < 5)
            {
                Console.WriteLine("認証情報[inetid, kanyushano, parsno, anshono]を指定してください");
                return 255;
            }

            var inetid = args[1];
            var kanyushano = args[2];
            var parsno = args[3];
            var anshono = args[4];


            string betFile = null;
            string outputFile = null;

            if (mode == "bet" || mode == "win5bet")
            {
                if (args.Length < 7)
                {
                    Console.WriteLine("買い目ファイル、出力ファイルのパスを指定してください");
                    return 255;

                }

                betFile = args[5];
                outputFile = args[6];

            }
            else
            {
                if (args.Length < 6)
                {
                    Console.WriteLine("出力ファイルのパスを指定してください");
                    return 255;
                }
                outputFile = args[5];
            }

            //コマンドラインの引数が完全な時だけ実行
            //betFileの指定がある時はbetStringに入れる
            string betString = null;

            if (betFile != null)
            {
                if (File.Exists(betFile))
                {
                    // The whole file becomes the bet string. Because records are fixed-width, the
                    // file must hold records only, without a trailing newline, or the leftover
                    // characters fail parsing with code 2.
                    betString = File.ReadAllText(betFile);

                }
                else
                {
                    Console.WriteLine("指定されたパスに買い目ファイルが見つかりませんでした");
                    return 254;

                }
            }

            var bet = new BetWrapper(inetid, kanyushano, parsno, anshono);
            int betResult = 0;

            if (mode == "bet")
            {
                //Bet関数を実行
                betResult = bet.Bet(betString);
                //Betで成功した場合はOutputへ書き出し
                if (betResult == 0)
                {
                    if (!WriteBetOutput(bet, outputFile))
                    {
                        // Bets may already have been placed here, so the log is saved before
                        // returning 253.
                        Console.WriteLine("出力ファイルの書き出しに失敗しました（投票は成功している可能性あり）");
                        bet.WriteLog("log", null);
                        return 253;
                    }
                }

            }
            else if (mode == "win5bet")
            {
                //Win5Bet関数を実行
                betResult = bet.Win5Bet(betString);
                //Win5Betで成功した場合はOutputへ書き出し
                if (betResult == 0)
                {
                    if (!WriteBetOutput(bet, outputFile))
                    {
                        Console.WriteLine("出力ファイルの書き出しに失敗しました（投票は成功している可能性あり）");
                        bet.WriteLog("log", null);
                        return 253;
                    }

                }
            }
            else if (mode == "balance")
            {
                //残高照会
                betResult = bet.GetBalance();
                if (betResult == 0)
                {
                    if (!WriteBalanceOutput(bet, outputFile))
                    {
                        Console.WriteLine("出力ファイルの書き出しに失敗しました");
                        // Unlike the bet modes, this path returns without saving the log.
                        return 253;

                    }
                }

            }

            // Saved under a "log" folder in the working directory with a timestamped name,
            // whatever the operation's result.
            bet.WriteLog("log", null);
            if (betResult == 1)
            {
                Console.WriteLine("ログインに失敗しました");
                return 1;
            }
            if (betResult == 2)
            {
                Console.WriteLine("投票文字列のパースに失敗しました");
                return 2;
            }
            // Both an operation failure (3) and an exception during the balance lookup (9) exit as
            // 3.
            if (betResult == 3 || betResult == 9)
            {
                Console.WriteLine("その他のエラーが発生しました");
                return 3;
            }

            // Bet and Win5Bet never return 4; GetBalance's 9 (an exception) is reported as 3 above.
            if (betResult == 4)
            {
                Console.WriteLine("投票の一部が失敗しました");
                return 4;
            }

            Console.WriteLine("投票/口座情報取得が成功しました");
            return 0;

        } //Main

        /// <summary>
        /// Writes three lines in this order: KounyuKingaku, ReminderBetCount, Balance. Any
        /// exception yields false rather than propagating.
        /// </summary>
        static bool WriteBetOutput(BetWrapper bet, string outputFile)
        {
            //Betの結果をOutputFileへ書き出し
            try
            {
                //ファイルを削除してから新規作成
                if (File.Exists(outputFile))
                    File.Delete(outputFile);

                // Deleting first matters because OpenOrCreate does not truncate, so an older,
                // longer file would keep its trailing bytes.
                using (var stream = new FileStream(outputFile, FileMode.OpenOrCreate))
                using (var writer = new StreamWriter(stream))
                {
                    writer.WriteLine(bet.KounyuKingaku.ToString()); //購入金額
                    writer.WriteLine(bet.ReminderBetCount.ToString()); //購入可能件数
                    writer.WriteLine(bet.Balance.ToString()); //購入可能金額
                    writer.Flush();
                }
                return true;

            }
            catch
            {
                return false;

            }
        }

        /// <summary>
        /// Writes four lines in this order: Balance, DayPurchase, DayHaraimodosi, ReminderBetCount,
        /// each from the last GetBalance call; any exception yields false.
        /// </summary>
        static bool WriteBalanceOutput(BetWrapper bet, string outputFile)
        {
            //残高照会の結果をOutputFileへ書き出し
            try
            {
                //ファイルを削除してから新規作成
                if (File.Exists(outputFile))
                    File.Delete(outputFile);

                using (var stream = new FileStream(outputFile, FileMode.OpenOrCreate))
                using (var writer = new StreamWriter(stream))
                {
                    writer.WriteLine(bet.Balance.ToString()); //購入可能金額
                    writer.WriteLine(bet.DayPurchase.ToString()); //当日購入金額
                    writer.WriteLine(bet.DayHaraimodosi); //当日払戻金額
                    writer.WriteLine(bet.ReminderBetCount.ToString()); //購入可能件数
                    writer.Flush();
                }
                return true;

            }
            catch
            {
                return false;

            }


        }

    }
}
