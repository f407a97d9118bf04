// IPATクライアントライブラリとIPATサービスのスタンドイン（本物はここでは入手できない）。
// 口座は作業ディレクトリの ipat-account.txt に1行1項目で持つ:
// INET-ID, 加入者番号, P-ARS番号, 暗証番号, 購入可能金額, 当日購入金額, 当日払戻金額, 購入可能件数
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading.Tasks;

namespace FullCombo.IPAT
{
    public class IPATResponse
    {
        public string erc { get; set; }
        public int Balance { get; set; } //購入可能金額
        public int DayPurchase { get; set; } //当日購入金額
        public int DayHaraimodosi { get; set; } //当日払戻金額
        public int RemaindarBetCount { get; set; } //購入可能件数
    }

    public class IPATFinishedBet
    {
        public bool IsSucceeded { get; set; }
        public int TotalAmount { get; set; }
    }

    public class IPATClient
    {
        private const string AccountFile = "ipat-account.txt";

        private IPATSetting _setting;
        private string[] _credentials;
        private IPATResponse _account;
        private List<int> _kingakus = new List<int>();
        private List<IPATFinishedBet> _finishedBets = new List<IPATFinishedBet>();

        public IPATClient(IPATSetting setting)
        {
            _setting = setting;
            Error = "";
        }

        public string Error { get; private set; }
        public IPATResponse Response { get; private set; }
        public IEnumerable<IPATFinishedBet> FinishedBets { get { return _finishedBets; } }

        public void AddBet(IPATBetData bet)
        {
            AddKingaku(bet.Kingaku);
        }

        public void AddBet(IPATWIN5BetData bet)
        {
            AddKingaku(bet.Kingaku);
        }

        public Task LoginAsync()
        {
            Error = "";
            if (File.Exists(AccountFile))
            {
                var lines = File.ReadAllLines(AccountFile);
                _credentials = new[] { lines[0], lines[1], lines[2], lines[3] };
                _account = new IPATResponse
                {
                    erc = "000",
                    Balance = int.Parse(lines[4]),
                    DayPurchase = int.Parse(lines[5]),
                    DayHaraimodosi = int.Parse(lines[6]),
                    RemaindarBetCount = int.Parse(lines[7])
                };
                if (_credentials[0] == _setting.INETID && _credentials[1] == _setting.Id && _credentials[2] == _setting.Pars && _credentials[3] == _setting.Password)
                    return Task.CompletedTask;
            }
            _account = null;
            Error = "ログインに失敗しました";
            return Task.CompletedTask;
        }

        public Task BetAsync()
        {
            //登録順に1件ずつ、残高と購入可能件数が足りる買い目だけを購入する
            _finishedBets.Clear();
            foreach (var kingaku in _kingakus)
            {
                var finished = new IPATFinishedBet { TotalAmount = kingaku * 100 };
                if (_account.Balance >= finished.TotalAmount && _account.RemaindarBetCount > 0)
                {
                    _account.Balance -= finished.TotalAmount;
                    _account.RemaindarBetCount--;
                    _account.DayPurchase += finished.TotalAmount;
                    finished.IsSucceeded = true;
                }
                _finishedBets.Add(finished);
            }
            File.WriteAllLines(AccountFile, new[]
            {
                _credentials[0], _credentials[1], _credentials[2], _credentials[3],
                _account.Balance.ToString(), _account.DayPurchase.ToString(),
                _account.DayHaraimodosi.ToString(), _account.RemaindarBetCount.ToString()
            });
            Response = _account;
            return Task.CompletedTask;
        }

        public Task Win5BetAsync(DateTime date)
        {
            return BetAsync();
        }

        public Task GetAccountDataAsync()
        {
            Response = _account;
            return Task.CompletedTask;
        }

        private void AddKingaku(int kingaku)
        {
            if (kingaku <= 0)
                throw new ArgumentException("金額は1以上を指定してください");
            _kingakus.Add(kingaku);
        }
    }
}
