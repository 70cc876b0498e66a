using System.Collections.Generic;

namespace RenroTra
{
    /// <summary>Sonuc: basari, cihaz donus kodu, mesaj ve ek veri (sozluk veya null).</summary>
    internal sealed class BridgeResult
    {
        public bool Ok { get; set; }
        public uint Code { get; set; }
        public string Message { get; set; }
        public object Data { get; set; }

        /// <summary>ok, code, message ve yanlarinda Data sozlugunun anahtarlari (HTTP cevabi).</summary>
        public Dictionary<string, object> ToDict()
        {
            Dictionary<string, object> d = new Dictionary<string, object>
            {
                { "ok", Ok },
                { "code", Code },
                { "message", Message ?? "" }
            };
            Dictionary<string, object> data = Data as Dictionary<string, object>;
            if (data != null)
            {
                foreach (KeyValuePair<string, object> kv in data)
                {
                    if (!d.ContainsKey(kv.Key)) d[kv.Key] = kv.Value;
                }
            }
            return d;
        }
    }
}
