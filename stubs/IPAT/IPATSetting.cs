// IPATクライアントライブラリとIPATサービスのスタンドイン（本物はここでは入手できない）。
namespace FullCombo.IPAT
{
    public class IPATSetting
    {
        public string Id { get; set; } //加入者番号
        public string INETID { get; set; }
        public string Pars { get; set; } //P-ARS番号
        public string Password { get; set; } //暗証番号
    }
}
