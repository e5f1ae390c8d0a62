/*
 * Cửa sổ nhỏ của trình cập nhật: chạy CapNhat.ChayAsync cho thư mục làm việc (gốc bộ cài),
 * hiện trạng thái và tiến độ, rồi mở game hoặc báo lý do kèm nút Thử lại / Vào game.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace CapNhatPC
{
    sealed class CuaSo : Form
    {
        readonly CapNhat capNhat = new CapNhat(Environment.CurrentDirectory);
        readonly Label trangThai = new Label { Location = new Point(12, 12), Size = new Size(396, 60) };
        readonly ProgressBar tienDo = new ProgressBar { Location = new Point(12, 78), Size = new Size(396, 20), Maximum = 1000 };
        readonly Button thuLai = new Button { Text = "Thử lại", Location = new Point(232, 108), Size = new Size(84, 26), Visible = false };
        readonly Button vaoGame = new Button { Text = "Vào game", Location = new Point(324, 108), Size = new Size(84, 26), Visible = false };
        CancellationTokenSource huy;

        CuaSo()
        {
            Text = "garvilio";
            ClientSize = new Size(420, 146);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.AddRange(new Control[] { trangThai, tienDo, thuLai, vaoGame });
            // Có thể được gọi ngoài luồng UI nên chuyển về luồng của cửa sổ.
            capNhat.TrangThai = s => VeUI(() => trangThai.Text = s);
            capNhat.TienDo = (da, tong) => VeUI(() => tienDo.Value = tong > 0 ? (int)Math.Min(1000, da * 1000 / tong) : 0);
            thuLai.Click += (s, e) => Chay();
            vaoGame.Click += (s, e) => { capNhat.MoGame(); Close(); };
            Shown += (s, e) => Chay();
            // Đóng cửa sổ thì hủy lần kiểm tra hoặc lần tải đang chạy.
            FormClosing += (s, e) => { if (huy != null) huy.Cancel(); };
        }

        void VeUI(Action a)
        {
            if (IsHandleCreated && !IsDisposed) BeginInvoke(a);
        }

        async void Chay()
        {
            thuLai.Visible = vaoGame.Visible = false;
            tienDo.Value = 0;
            huy = new CancellationTokenSource();
            KetQua kq;
            try { kq = await capNhat.ChayAsync(huy.Token); }
            catch (OperationCanceledException) { return; }
            if (kq == KetQua.MoiNhat)
            {
                capNhat.MoGame();
                Close();
                return;
            }
            string ghiChu = capNhat.MoiNhat?.GhiChu;
            trangThai.Text = capNhat.LyDo + (string.IsNullOrEmpty(ghiChu) ? "" : Environment.NewLine + ghiChu);
            thuLai.Visible = true;
            vaoGame.Visible = kq != KetQua.Chan;
        }

        [STAThread]
        static void Main()
        {
            Application.EnableVisualStyles();
            Application.Run(new CuaSo());
        }
    }
}
