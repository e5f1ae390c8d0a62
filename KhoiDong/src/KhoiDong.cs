/*
 * Resolves paths beside the executable, picks the game or an updater, and starts it without
 * waiting. The marker file thay-tep.txt forces the updater path and makes the recovery installer
 * preferred. The updater gets the raw argument text in an environment variable, while the game
 * gets it as arguments. Any exception shows a message box and returns 1.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class KhoiDong
{
    [STAThread]
    private static int Main()
    {
        try {
            var thuMuc = AppDomain.CurrentDomain.BaseDirectory;
            var game = Path.Combine(thuMuc, "Game", "garvilio.exe");
            var capNhat = Path.Combine(thuMuc, "garvilioUpdate.exe");
            var mayChu = Path.Combine(thuMuc, "may-chu-cap-nhat.txt");
            var doiSo = DoiSoGoc();
            var thuMucCapNhat = Path.Combine(thuMuc, "cap-nhat");
            var boCaiDuPhong = Path.Combine(thuMucCapNhat, "khoi-phuc.exe");
            var uuTienTuThayTep = File.Exists(Path.Combine(thuMucCapNhat, "thay-tep.txt"));
            // The recovery installer is used when the marker exists or garvilioUpdate.exe is
            // absent.
            if (File.Exists(boCaiDuPhong) && (uuTienTuThayTep || !File.Exists(capNhat))) {
                capNhat = boCaiDuPhong;
            }
            // With the marker present but no updater file, this fails instead of falling back to
            // the game.
            if (uuTienTuThayTep && !File.Exists(capNhat))
                throw new IOException("Thiếu trình khôi phục bộ cài.");
            // Without the marker, the updater runs only if it exists and the server file holds
            // non-whitespace text.
            var dungTruocCapNhat = uuTienTuThayTep || (File.Exists(capNhat) && File.Exists(mayChu) &&
                !String.IsNullOrWhiteSpace(File.ReadAllText(mayChu)));
            var trinh = dungTruocCapNhat ? capNhat : game;
            var ps = new ProcessStartInfo {
                FileName = trinh,
                WorkingDirectory = dungTruocCapNhat ? thuMuc : Path.GetDirectoryName(game),
                UseShellExecute = false
            };
            if (dungTruocCapNhat) ps.EnvironmentVariables["SAO7_LAUNCH_ARGS"] = doiSo;
            else ps.Arguments = doiSo;
            using (var p = Process.Start(ps)) {
                if (p == null) throw new IOException("Không mở được tiến trình.");
            }
            return 0;
        } catch (Exception ex) {
            MessageBox.Show("Không mở được garvilio. " + ex.Message, "garvilio",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }

    private static string DoiSoGoc()
    {
        // Bỏ token đầu (đường dẫn chương trình), giữ nguyên phần đối số còn lại.
        var cmd = Environment.CommandLine.TrimStart();
        // For "C:\a b\x.exe" -w, i is the closing quote and the result is -w.
        var i = cmd[0] == '"' ? cmd.IndexOf('"', 1) : cmd.IndexOfAny(new[] { ' ', '\t' });
        if (i >= 0) {
            return cmd.Substring(i + 1).TrimStart();
        }
        // With no separator, the command line holds only the program path.
        return "";
    }
}
