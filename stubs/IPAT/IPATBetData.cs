// IPATクライアントライブラリとIPATサービスのスタンドイン（本物はここでは入手できない）。
using System;

namespace FullCombo.IPAT
{
    //通常投票の買い目1件
    public class IPATBetData
    {
        public IPATBetData(string jyoCode, int race, DateTime date, int type1, int type2, int kingaku, int[] umabans1, int[] umabans2, int[] umabans3, bool timebar)
        {
            Kingaku = kingaku;
        }

        public int Kingaku { get; private set; }
    }

    //WIN5投票の買い目1件
    public class IPATWIN5BetData
    {
        public IPATWIN5BetData(int[] u1, int[] u2, int[] u3, int[] u4, int[] u5, int kingaku)
        {
            Kingaku = kingaku;
        }

        public int Kingaku { get; private set; }
    }
}
