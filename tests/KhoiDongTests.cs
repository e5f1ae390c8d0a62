/*
 * Trình khởi động garvilio.exe chạy thật bằng mono trong một bộ cài tạm (L1-L4).
 */
using System.Diagnostics;
using System.IO;
using Xunit;

/// <summary>
/// Runs the built garvilio.exe launcher under mono inside a BoCai install; each test first copies
/// the launcher into the install root.
/// </summary>
public class KhoiDongTests
{
    [Fact]
    public void KhongCoLink_MoGameTuThuMucGameVoiDoiSo()
    {
        // Without may-chu-cap-nhat.txt, the launcher should start the game straight away, passing
        // the arguments and returning exit code 0.
        var bo = new BoCai(coLink: false);
        File.Copy(BoCai.KhoiDong, bo.P("garvilio.exe"));
        File.Copy(BoCai.BanDung, bo.P("garvilioUpdate.exe"));
        using (var p = bo.Mono(bo.P("garvilio.exe"), "-w \"a b\""))
        {
            p.WaitForExit();
            Assert.Equal(0, p.ExitCode);
        }
        Assert.Equal(bo.P("Game") + " | -w a b", bo.ChoDong("Game/lan-chay.txt")[0]);
    }

    [Fact]
    public void CoLink_QuaTrinhCapNhatRoiVaoGame()
    {
        var bo = new BoCai();
        File.Copy(BoCai.KhoiDong, bo.P("garvilio.exe"));
        File.Copy(BoCai.BanDung, bo.P("garvilioUpdate.exe"));
        // The null content makes the package carry the built garvilioUpdate.exe, so the updater
        // replaces itself and leaves the old copy renamed to .cu-xoa.
        bo.DangBan("1.1", "garvilioUpdate.exe", null);
        using (var p = bo.Mono(bo.P("garvilio.exe"), "-w x")) p.WaitForExit();
        Assert.Equal(bo.P("Game") + " | -w x", bo.ChoDong("Game/lan-chay.txt")[0]);
        Assert.Equal("1.1", bo.Doc("Game/phien-ban.txt"));
        Assert.Equal(File.ReadAllBytes(BoCai.BanDung), File.ReadAllBytes(bo.P("cap-nhat/khoi-phuc.exe")));
        Assert.True(File.Exists(bo.P("garvilioUpdate.exe.cu-xoa")));

        // Lần sau: bản cũ ".cu-xoa" được xóa và không còn gì để tải.
        using (var p = bo.Mono(bo.P("garvilio.exe"), "-w y")) p.WaitForExit();
        // The second launch waits for a second line from the substitute game.
        Assert.Equal(bo.P("Game") + " | -w y", bo.ChoDong("Game/lan-chay.txt", 2)[1]);
        Assert.False(File.Exists(bo.P("garvilioUpdate.exe.cu-xoa")));
        Assert.Contains("Đang ở bản 1.1", bo.Doc("cap-nhat/nhat-ky.txt"));
    }

    [Fact]
    public void CoKeHoachDo_ChayBanKhoiPhucTuGocBoCai()
    {
        var bo = new BoCai();
        File.Copy(BoCai.KhoiDong, bo.P("garvilio.exe"));
        // An empty plan file marks an unfinished replacement. Here khoi-phuc.exe is the substitute
        // game, so its line shows it ran from the install root with no arguments passed on.
        bo.Ghi("cap-nhat/thay-tep.txt", "");
        File.Copy(bo.P("Game/garvilio.exe"), bo.P("cap-nhat/khoi-phuc.exe"));
        using (var p = bo.Mono(bo.P("garvilio.exe"), "-w")) p.WaitForExit();
        Assert.Equal(bo.Goc + " |", bo.ChoDong("cap-nhat/lan-chay.txt")[0]);
        Assert.False(File.Exists(bo.P("Game/lan-chay.txt")));
    }

    [Fact]
    public void CoKeHoachDoMaKhongCoTrinhCapNhat_BaoLoiVaTraMa1()
    {
        // With a plan but no updater and no khoi-phuc.exe, the launcher shows an error box. The
        // loop presses Return on it, checking about every 300 ms up to 100 times, and the launcher
        // then exits with code 1 without starting the game.
        var bo = new BoCai();
        File.Copy(BoCai.KhoiDong, bo.P("garvilio.exe"));
        bo.Ghi("cap-nhat/thay-tep.txt", "");
        using (var p = bo.Mono(bo.P("garvilio.exe"), ""))
        {
            // Hộp thông báo lỗi hiện trên Xvfb: bấm Enter để đóng.
            for (int i = 0; i < 100 && !p.WaitForExit(300); i++)
                Process.Start(new ProcessStartInfo("xdotool", "search --name ^garvilio$ key Return") { UseShellExecute = false }).WaitForExit();
            Assert.True(p.HasExited);
            Assert.Equal(1, p.ExitCode);
        }
        Assert.False(File.Exists(bo.P("Game/lan-chay.txt")));
    }
}
