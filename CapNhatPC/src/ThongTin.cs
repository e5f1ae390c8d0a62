/*
 * Field-only data holders; ThongTin nests one BanTai entry plus two strings.
 */
namespace CapNhatPC
{
    public sealed class BanTai
    {
        public string Version;
        public string Url;
        public string Sha256;
        /// <summary>
        /// long keeps values beyond int's range.
        /// </summary>
        public long Size;
    }

    public sealed class ThongTin
    {
        public BanTai Pc;
        public string MinPc;
        public string GhiChu;
    }
}
