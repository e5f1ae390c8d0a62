/*
 * Trình cập nhật: các việc U1-U8 qua CapNhat.ChayAsync (và cửa sổ thật cho U1) với máy chủ thay
 * thế, rồi các luật mà chúng dựa vào.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using CapNhatPC;
using Xunit;

/// <summary>
/// Tests of CapNhat against temporary installs: each test builds its own BoCai, whose Goc folder
/// and Link path both contain a new Guid, so no two tests share files on disk or on the server.
/// </summary>
public class CapNhatTests
{
    /// <summary>
    /// Runs with CancellationToken.None, so the task ends only when ChayAsync finishes by itself;
    /// Huy_DungLanChay passes its own token instead.
    /// </summary>
    static Task<KetQua> Chay(CapNhat cn) { return cn.ChayAsync(CancellationToken.None); }

    [Fact]
    public void DaMoiNhat_CuaSoMoGameVoiSao7LaunchArgsRoiDong()
    {
        // The install and the published package are both 1.1, so the real window run under mono
        // should find nothing to download, open the game and close itself; the third Mono argument
        // becomes SAO7_LAUNCH_ARGS.
        var bo = new BoCai("1.1");
        string zip = bo.DangBan("1.1");
        using (var p = bo.Mono(BoCai.BanDung, "", "-w \"a b\""))
            Assert.True(p.WaitForExit(30000));
        // The substitute game appends its working directory and arguments; the expected line is
        // the Game folder followed by -w a b, so the launch arguments reach the game.
        Assert.Equal(bo.P("Game") + " | -w a b", bo.ChoDong("Game/lan-chay.txt")[0]);
        // No package under cap-nhat confirms that nothing was downloaded for an install that is
        // already current.
        Assert.False(File.Exists(bo.P("cap-nhat/" + Path.GetFileName(zip))));
    }

    [Fact]
    public async Task BanMoi_TaiNoiTiepThayTepXoaTepBoGiuDuLieuNguoiChoi()
    {
        var bo = new BoCai();
        foreach (var rel in new[] { "mod/a.txt", "server.txt", "Game/x.log", "Game/cu.dat" }) bo.Ghi(rel, "cua toi");
        bo.Ghi("cap-nhat/danh-sach.txt", "Game\\cu.dat\r\nGame\\phien-ban.txt\r\n");
        string zip = bo.DangBan("1.1", "Game/moi.dat", "moi", "mod/a.txt", "moi", "server.txt", "moi", "Game/x.log", "moi");
        // Nửa đầu đã tải nằm trong .part; nửa đầu trên máy chủ bị hỏng, nên chỉ tải nối tiếp mới đúng mã kiểm.
        byte[] goi = File.ReadAllBytes(zip);
        // With a 1000-byte package, nua is 500: the .part file holds bytes 0-499, and the server
        // copy is 500 zero bytes followed by bytes 500-999.
        int nua = goi.Length / 2;
        File.WriteAllBytes(bo.P("cap-nhat/garvilio-PC-1.1.zip.part"), goi.Take(nua).ToArray());
        File.WriteAllBytes(zip, new byte[nua].Concat(goi.Skip(nua)).ToArray());

        var cn = new CapNhat(bo.Goc);
        Assert.Equal(KetQua.MoiNhat, await Chay(cn));
        Assert.Equal("1.1", cn.BanDangCo);
        Assert.Equal("1.1", bo.Doc("Game/phien-ban.txt"));
        Assert.Equal("moi", bo.Doc("Game/moi.dat"));
        Assert.Null(bo.Doc("Game/cu.dat"));
        foreach (var rel in new[] { "mod/a.txt", "server.txt", "Game/x.log" }) Assert.Equal("cua toi", bo.Doc(rel));
        // The rewritten list must record the new game file with backslashes and must not record
        // paths that count as player data, such as those under mod.
        var ds = File.ReadAllLines(bo.P("cap-nhat/danh-sach.txt"));
        Assert.Contains("Game\\moi.dat", ds);
        Assert.DoesNotContain(ds, d => d.Contains("/") || d.StartsWith("mod"));
        // khoi-phuc.exe must be a byte-for-byte copy of the running executable, which here is the
        // test host.
        Assert.Equal(File.ReadAllBytes(Application.ExecutablePath), File.ReadAllBytes(bo.P("cap-nhat/khoi-phuc.exe")));
        // After a successful replacement, both the plan file and the backup folder are gone.
        Assert.False(File.Exists(bo.P("cap-nhat/thay-tep.txt")));
        Assert.False(Directory.Exists(bo.P("cap-nhat/sao-luu")));
    }

    [Fact]
    public async Task KeHoachDo_DuocKhoiPhucLanSau()
    {
        var bo = new BoCai();
        bo.Ghi("Game/a.dat", "moi");
        bo.Ghi("Game/b.dat", "moi");
        // These lines stage an interrupted replacement: a "+" line with a backup under sao-luu/tep
        // and a "-" line. The asserts show "+" restores the backup and "-" deletes the file.
        bo.Ghi("cap-nhat/sao-luu/tep/Game/a.dat", "cu");
        bo.Ghi("cap-nhat/thay-tep.txt", "+Game\\a.dat\r\n-Game\\b.dat\r\n");
        // The published version equals the installed one, so after the restore the run ends at
        // MoiNhat with nothing to download.
        bo.DangBan("1.0");
        Assert.Equal(KetQua.MoiNhat, await Chay(new CapNhat(bo.Goc)));
        Assert.Equal("cu", bo.Doc("Game/a.dat"));
        Assert.Null(bo.Doc("Game/b.dat"));
        Assert.False(File.Exists(bo.P("cap-nhat/thay-tep.txt")));
    }

    [Fact]
    public async Task ThayHongGiuaChung_KhoiPhucNgay()
    {
        var bo = new BoCai();
        // A directory sitting where the package ships a file makes that replacement fail; the test
        // expects an immediate rollback, with the version still 1.0 and no plan left behind.
        bo.Ghi("Game/khoa.dat/trong.txt", "x");
        bo.DangBan("1.1", "Game/khoa.dat", "moi");
        var cn = new CapNhat(bo.Goc);
        Assert.Equal(KetQua.Loi, await Chay(cn));
        Assert.Equal("Không thay được tệp game. Đã giữ bản cũ. Bấm Thử lại.", cn.LyDo);
        Assert.Equal("1.0", bo.Doc("Game/phien-ban.txt"));
        Assert.False(File.Exists(bo.P("cap-nhat/thay-tep.txt")));
    }

    [Fact]
    public async Task MatMang_ChoVaoBanCuTruKhiDuoiMin()
    {
        // Binding port 0 picks a free port, and stopping the listener at once leaves nothing
        // listening there, so the connection is refused.
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        int cong = ((IPEndPoint)l.LocalEndpoint).Port;
        l.Stop();
        var bo = new BoCai();
        bo.Ghi("may-chu-cap-nhat.txt", "http://127.0.0.1:" + cong + "/ban.json");
        var cn = new CapNhat(bo.Goc);
        Assert.Equal(KetQua.KhongCanNhung, await Chay(cn));
        Assert.Equal("Không kết nối được máy chủ cập nhật.", cn.LyDo);
        // True here means the old version can still be launched after the server could not be
        // reached.
        Assert.True(cn.MoGame());

        // Once min.txt names 1.1, above the installed 1.0, the same offline case becomes Chan.
        bo.Ghi("cap-nhat/min.txt", "1.1");
        Assert.Equal(KetQua.Chan, await Chay(new CapNhat(bo.Goc)));
    }

    [Theory]
    [InlineData("sha", "Tệp tải về bị lỗi (sai mã kiểm). Bấm Thử lại.")]
    [InlineData("ban", "Tệp cập nhật không khớp số bản (1.2 / 1.1).")]
    [InlineData("404", "Tải lỗi (máy chủ trả mã 404). Bấm Thử lại.")]
    public async Task GoiHong_BaoLyDoVaChoVaoBanCu(string ca, string lyDo)
    {
        var bo = new BoCai();
        // For "ban", a 1.2 package is published and its info is then rewritten to say 1.1, giving
        // the "1.2 / 1.1" message.
        bo.DangBan(ca == "ban" ? "1.2" : "1.1");
        string tt = File.ReadAllText(bo.TepThongTin);
        // "sha" puts 64 zeros in place of the checksum, "ban" changes the version, and "404"
        // points the url at a zip that does not exist.
        File.WriteAllText(bo.TepThongTin, ca == "sha" ? Sua(tt, "sha256", new string('0', 64))
                                        : ca == "ban" ? Sua(tt, "version", "1.1")
                                        : tt.Replace("garvilio-PC-1.1.zip", "khong-co.zip"));
        var cn = new CapNhat(bo.Goc);
        Assert.Equal(KetQua.Loi, await Chay(cn));
        Assert.Equal(lyDo, cn.LyDo);
        Assert.Equal("1.0", bo.Doc("Game/phien-ban.txt"));
        // Gói sai mã kiểm bị xóa; gói đúng mã kiểm được giữ cho lần sau.
        Assert.Equal(ca == "ban", File.Exists(bo.P("cap-nhat/garvilio-PC-1.1.zip")));
    }

    /// <summary>
    /// Only matches a key followed by a colon, exactly one space and a quoted value; for example
    /// "version": "1.2" becomes "version": "1.1".
    /// </summary>
    static string Sua(string json, string khoa, string giaTri)
    {
        return System.Text.RegularExpressions.Regex.Replace(json, "\"" + khoa + "\": \"[^\"]*\"", "\"" + khoa + "\": \"" + giaTri + "\"");
    }

    [Fact]
    public async Task GameDangMo_BaoTatGame()
    {
        var bo = new BoCai();
        bo.DangBan("1.1");
        var ps = new System.Diagnostics.ProcessStartInfo(bo.P("Game/garvilio.exe")) { UseShellExecute = false };
        // GAME_GIU_GIAY keeps the substitute game running while the update is tried, so the game
        // files are in use.
        ps.EnvironmentVariables["GAME_GIU_GIAY"] = "15";
        using (var game = System.Diagnostics.Process.Start(ps))
        {
            var cn = new CapNhat(bo.Goc);
            Assert.Equal(KetQua.Loi, await Chay(cn));
            Assert.Equal("Game đang mở. Tắt game rồi bấm Thử lại.", cn.LyDo);
            game.Kill();
        }
        Assert.Equal("1.0", bo.Doc("Game/phien-ban.txt"));
    }

    [Fact]
    public async Task LinkBiTuChoi()
    {
        var bo = new BoCai();
        // Plain HTTP to a host that is not loopback makes DaCauHinh false as soon as the object is
        // built, and the reason is written to the log.
        bo.Ghi("may-chu-cap-nhat.txt", "http://example.com/ban.json");
        Assert.False(new CapNhat(bo.Goc).DaCauHinh);
        Assert.Contains("Link cập nhật phải dùng HTTPS. HTTP chỉ dùng trên loopback.", bo.Doc("cap-nhat/nhat-ky.txt"));

        bo.Ghi("may-chu-cap-nhat.txt", bo.Link);
        bo.DangBan("1.1");
        File.WriteAllText(bo.TepThongTin, File.ReadAllText(bo.TepThongTin).Replace(new Uri(bo.Link).Authority, "127.0.0.1:1"));
        var cn = new CapNhat(bo.Goc);
        Assert.True(cn.DaCauHinh);
        Assert.Equal(KetQua.KhongCanNhung, await Chay(cn));
        Assert.Contains("Link tải phải cùng máy chủ phiên bản.", bo.Doc("cap-nhat/nhat-ky.txt"));
    }

    [Fact]
    public async Task NhatKy_GhiMoiLanChayVaXoaKhiQuaLon()
    {
        var bo = new BoCai();
        bo.DangBan("1.0");
        // The 300 KB of filler is gone after two runs, and each run has added its own start line.
        bo.Ghi("cap-nhat/nhat-ky.txt", new string('x', 300 * 1024));
        await Chay(new CapNhat(bo.Goc));
        await Chay(new CapNhat(bo.Goc));
        string nk = bo.Doc("cap-nhat/nhat-ky.txt");
        Assert.DoesNotContain("xxx", nk);
        Assert.Equal(2, nk.Split('\n').Count(d => d.Contains("Bắt đầu, bản đang có 1.0")));
    }

    [Theory]
    [InlineData("Đang kiểm tra bản mới...")]
    [InlineData("Đang tải bản mới...")]
    public async Task Huy_DungLanChay(string luc)
    {
        var bo = new BoCai();
        bo.DangBan("1.1");
        var huy = new CancellationTokenSource();
        // The status callback cancels the token when it sees the chosen text, so cancellation
        // lands during the check or during the download. ThrowsAnyAsync also accepts derived
        // exceptions.
        var cn = new CapNhat(bo.Goc) { TrangThai = s => { if (s == luc) huy.Cancel(); } };
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => cn.ChayAsync(huy.Token));
        Assert.Equal("1.0", bo.Doc("Game/phien-ban.txt"));
    }

    // ---------- Luật ----------
    [Fact]
    public void SoSanhVaLaPhienBan()
    {
        // Missing trailing parts count as zero, parts compare as numbers (10 > 9), and null sorts
        // below any version.
        Assert.Equal(0, CapNhat.SoSanh("1.2", "1.2.0"));
        Assert.Equal(1, CapNhat.SoSanh("1.10", "1.9"));
        Assert.Equal(-1, CapNhat.SoSanh(null, "0.0.1"));
        Assert.True(CapNhat.LaPhienBan("1.2.30"));
        // Each of these strings must be rejected, including empty parts, five parts and path
        // characters.
        foreach (var v in new[] { "", "1..2", "1.2.3.4.5", "12345", "1.a", "../1" }) Assert.False(CapNhat.LaPhienBan(v));
    }

    [Theory]
    [InlineData("[1]", "trả lời không phải JSON")]
    [InlineData("{\"pc\":{\"version\":\"1/1\",\"url\":\"U\",\"sha256\":\"S\",\"size\":1}}", "pc.version sai")]
    [InlineData("{\"pc\":{\"version\":\"1.1\",\"url\":\"U\",\"sha256\":\"abc\",\"size\":1}}", "pc.sha256 sai")]
    [InlineData("{\"pc\":{\"version\":\"1.1\",\"url\":\"U\",\"sha256\":\"S\",\"size\":0}}", "pc.size sai")]
    [InlineData("{\"pc\":{\"version\":\"1.1\",\"url\":\"U\",\"sha256\":\"S\",\"size\":1},\"min\":{\"pc\":\"1.2\"}}", "Bản thấp nhất cao hơn bản tải.")]
    [InlineData("{\"pc\":{\"version\":\"1.1\",\"url\":\"U\",\"sha256\":\"S\",\"size\":1},\"min\":{\"pc\":\"x\"},\"ghiChu\":\"G\"}", null)]
    public void DocThongTin_KiemTungTruong(string json, string loi)
    {
        var bo = new BoCai();
        var cn = new CapNhat(bo.Goc);
        json = json.Replace("\"U\"", "\"" + bo.Link.Replace("ban.json", "g.zip") + "\"").Replace("\"S\"", "\"" + new string('A', 64) + "\"");
        if (loi != null) { Assert.Equal(loi, Assert.Throws<IOException>(() => cn.DocThongTin(json)).Message); return; }
        // The last case passes: an unparseable min ("x") yields a null MinPc instead of an error.
        var t = cn.DocThongTin(json);
        Assert.Null(t.MinPc);
        Assert.Equal(new string('a', 64), t.Pc.Sha256);
        Assert.Equal("G", t.GhiChu);
    }

    [Theory]
    [InlineData("Game\\mod\\a.dat", true)]
    [InlineData("may-chu-cap-nhat.txt", true)]
    [InlineData("Game/server.txt", true)]
    [InlineData("x.LOG", true)]
    [InlineData("Game\\logs\\x.log", false)]
    [InlineData("Game\\model.dat", false)]
    public void LaDuLieuNguoiChoi(string rel, bool giu)
    {
        // The cases cover mod folders, the link file, server.txt in any folder and a top-level
        // .log file in any letter case. A log under Game\logs and a name that only starts with
        // "mod" are not kept.
        Assert.Equal(giu, CapNhat.LaDuLieuNguoiChoi(rel));
    }

    [Theory]
    [InlineData("../x", "Tệp cập nhật có đường lạ, không cài.")]
    [InlineData("Game/NUL.txt", "Tệp cập nhật có đường lạ, không cài.")]
    [InlineData("x/y/garvilio.exe", "Tệp cập nhật thiếu garvilio.exe.")]
    [InlineData("goi/garvilio.exe", null)]
    public void GiaiNen_KiemDuongDan(string ten, string loi)
    {
        var bo = new BoCai();
        string zip = bo.P("goi.zip");
        // Each zip holds the tested entry plus Game/phien-ban.txt beside that entry's folder; for
        // goi/garvilio.exe, the expected result is the extracted goi folder.
        using (var z = ZipFile.Open(zip, ZipArchiveMode.Create))
            foreach (var t in new[] { ten, Path.GetDirectoryName(ten).Replace('\\', '/') + "/Game/phien-ban.txt" })
                using (var w = new StreamWriter(z.CreateEntry(t.TrimStart('/')).Open())) w.Write("1.1");
        // GiaiNen is private and is called through reflection, so its errors come back wrapped in
        // TargetInvocationException.
        var giaiNen = typeof(CapNhat).GetMethod("GiaiNen", BindingFlags.NonPublic | BindingFlags.Instance);
        Func<string> goi = () => (string)giaiNen.Invoke(new CapNhat(bo.Goc), new object[] { zip, "1.1" });
        if (loi == null) Assert.Equal(bo.P("cap-nhat/giai-nen/goi"), goi());
        else Assert.Equal(loi, Assert.Throws<TargetInvocationException>(() => goi()).InnerException.Message);
    }

    [Theory]
    [InlineData("+..\\x", "Kế hoạch khôi phục không hợp lệ.")]
    [InlineData("+mod\\a.dat", "Kế hoạch khôi phục không hợp lệ.")]
    [InlineData("*Game\\a.dat", "Kế hoạch khôi phục không hợp lệ.")]
    [InlineData("+Game\\a.dat", "Thiếu bản sao lưu để khôi phục.")]
    public async Task KeHoachHong_ChanVaGiuKeHoach(string dong, string loi)
    {
        var bo = new BoCai();
        bo.Ghi("cap-nhat/sao-luu/tep/Game/khac.dat", "cu");
        // A valid "-" line comes before the bad line; because b.dat still reads "moi" afterwards,
        // no step of the plan is applied when any line fails.
        bo.Ghi("cap-nhat/thay-tep.txt", "-Game\\b.dat\r\n" + dong + "\r\n");
        bo.Ghi("Game/b.dat", "moi");
        var cn = new CapNhat(bo.Goc);
        Assert.Equal(KetQua.Chan, await Chay(cn));
        Assert.Equal("Chưa khôi phục được bộ cài. Tắt game rồi bấm Thử lại.", cn.LyDo);
        Assert.Contains("Lỗi khôi phục: " + loi, bo.Doc("cap-nhat/nhat-ky.txt"));
        Assert.Equal("moi", bo.Doc("Game/b.dat"));
        Assert.False(cn.MoGame());
    }
}
