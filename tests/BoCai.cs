/*
 * Bộ cài tạm cho các bài thử: game thay thế (stubs/game.c), Game\phien-ban.txt, link tới máy chủ
 * thay thế (http-server do tests/chay.sh mở) và cách đăng một bản bằng stubs/tao-ban.py.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

sealed class BoCai
{
    public static readonly string DuAn = Environment.GetEnvironmentVariable("GOC_DU_AN");
    static readonly string MayChu = Environment.GetEnvironmentVariable("MAY_CHU_THU_MUC");
    public static readonly string BanDung = Path.Combine(DuAn, "CapNhatPC", "bin", "Release", "net48", "garvilioUpdate.exe");
    public static readonly string KhoiDong = Path.Combine(DuAn, "KhoiDong", "bin", "Release", "net48", "garvilio.exe");
    public readonly string Goc = Path.Combine(Path.GetTempPath(), "bo-cai-" + Guid.NewGuid().ToString("N"));
    public readonly string Link;

    public BoCai(string ban = "1.0", bool coLink = true)
    {
        Link = "http://127.0.0.1:" + Environment.GetEnvironmentVariable("MAY_CHU_CONG") + "/" + Guid.NewGuid().ToString("N") + "/ban.json";
        Ghi("Game/phien-ban.txt", ban);
        File.Copy(Environment.GetEnvironmentVariable("GAME_GIA"), P("Game/garvilio.exe"));
        if (coLink) Ghi("may-chu-cap-nhat.txt", Link);
    }

    public string P(string rel) { return Path.Combine(Goc, rel); }
    public string Doc(string rel) { return File.Exists(P(rel)) ? File.ReadAllText(P(rel)) : null; }
    public void Ghi(string rel, string noiDung)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(P(rel)));
        File.WriteAllText(P(rel), noiDung);
    }

    // Đăng bản "ban" lên máy chủ: gói có garvilio.exe, Game/phien-ban.txt và các cặp (đường, nội dung;
    // null là bản build của garvilioUpdate.exe).
    public string DangBan(string ban, params string[] tep)
    {
        string thu = Path.Combine(Path.GetTempPath(), "ban-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Path.Combine(thu, "Game"));
        File.Copy(KhoiDong, Path.Combine(thu, "garvilio.exe"));
        File.WriteAllText(Path.Combine(thu, "Game", "phien-ban.txt"), ban);
        for (int i = 0; i < tep.Length; i += 2)
        {
            string d = Path.Combine(thu, tep[i]);
            Directory.CreateDirectory(Path.GetDirectoryName(d));
            if (tep[i + 1] == null) File.Copy(BanDung, d); else File.WriteAllText(d, tep[i + 1]);
        }
        using (var p = Process.Start(new ProcessStartInfo("python3", string.Join(" ",
                   new[] { Path.Combine(DuAn, "stubs", "tao-ban.py"), thu, MayChu, Link }.Select(s => "\"" + s + "\"")))
                   { UseShellExecute = false, RedirectStandardOutput = true }))
        {
            string zip = p.StandardOutput.ReadToEnd().Trim();
            p.WaitForExit();
            return zip;
        }
    }

    // Tệp thông tin bản trên máy chủ (để sửa cho các ca lỗi).
    public string TepThongTin { get { return Path.Combine(MayChu, new Uri(Link).AbsolutePath.TrimStart('/')); } }

    // Chạy một .exe của dự án bằng mono trong thư mục gốc bộ cài.
    public Process Mono(string exe, string doiSo, string saoArgs = null)
    {
        var ps = new ProcessStartInfo("mono", "\"" + exe + "\" " + doiSo) { WorkingDirectory = Goc, UseShellExecute = false };
        if (saoArgs != null) ps.EnvironmentVariables["SAO7_LAUNCH_ARGS"] = saoArgs;
        return Process.Start(ps);
    }

    // Chờ tệp có đủ số dòng (game thay thế ghi một dòng mỗi lần chạy).
    public string[] ChoDong(string rel, int soDong = 1)
    {
        for (int i = 0; i < 300; i++, Thread.Sleep(100))
        {
            var d = File.Exists(P(rel)) ? File.ReadAllLines(P(rel)) : new string[0];
            if (d.Length >= soDong) return d;
        }
        throw new TimeoutException(rel);
    }
}
