/*
 * Keeps a game install current: it asks a configured update server for version metadata, downloads
 * and verifies a package, and swaps files under a plan that can be rolled back. ChayAsync drives a
 * run. DonDep first rolls back any plan left by an interrupted swap. HoiAsync and DocThongTin
 * fetch and validate the metadata, TaiAsync downloads with resume, and the SHA-256 is compared.
 * GiaiNen extracts with path checks, ChoGameTat waits for the game to exit, and Thay backs up,
 * records a plan, then replaces files. State shared between runs lives in the cap-nhat folder:
 * plan, backups, installed file list, cached minimum version and log.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace CapNhatPC
{
    /// <summary>
    /// Each instance is bound to one install root. After ChayAsync returns, callers read BanDangCo,
    /// MoiNhat and LyDo from it, and use DuocVaoBanDangCo or MoGame to decide what to launch.
    /// </summary>
    public sealed class CapNhat
    {
        /// <summary>
        /// Sent in the User-Agent header built by TaoHttp.
        /// </summary>
        public const string PhienBanCapNhat = "1.0.0";
        // Tệp cấu hình trong thư mục gốc bộ cài:
        //   may-chu-cap-nhat.txt   : một dòng, HTTPS hoặc HTTP trên loopback dùng để thử
        // Trong cap-nhat\:
        //   thay-tep.txt   : kế hoạch thay tệp, mỗi dòng "+" (có bản sao lưu)
        //                    hoặc "-" (tệp mới, xóa khi khôi phục) rồi đến
        //                    đường tương đối tính từ thư mục gốc bộ cài
        //   nhat-ky.txt    : trình cập nhật ghi vào đây
        public const string TepMayChu = "may-chu-cap-nhat.txt";
        /// <summary>
        /// GiaiNen expects this executable at the package root, while CoGame, ChoGameTat and MoGame
        /// look for it under Game\ of the install.
        /// </summary>
        public const string TenGame = "garvilio.exe";
        public readonly string Goc;          // thư mục gốc bộ cài
        public readonly string ThuMucRieng;  // cap-nhat\
        readonly string tepNhatKy;           // cap-nhat\nhat-ky.txt
        /// <summary>
        /// Stays null when the server file is missing or holds a rejected URL. DaCauHinh reports
        /// this, and LinkDuocTin returns false while it is null.
        /// </summary>
        readonly Uri linkHoi;
        /// <summary>
        /// Called from the download loop, throttled to roughly one call per 100 ms plus a final
        /// call with the end count.
        /// </summary>
        public Action<long, long> TienDo;    // (đã tải, tổng) — có thể gọi ngoài luồng UI
        public Action<string> TrangThai;

        public bool DaCauHinh { get { return linkHoi != null; } }

        /// <summary>
        /// "0" compares below any version that has a nonzero part, so a missing or invalid version
        /// file makes every offered version count as newer.
        /// </summary>
        public string BanDangCo { get; private set; }   // "0" nếu không rõ
        public ThongTin MoiNhat { get; private set; }
        /// <summary>
        /// User-facing message set when ChayAsync returns a connection, error or blocked result.
        /// </summary>
        public string LyDo { get; private set; } = "";

        /// <summary>
        /// The presence of this file marks an unfinished swap. DonDep, DuocVaoBanDangCo, Thay and
        /// MoGame all test for it.
        /// </summary>
        string TepGiaoDich => Path.Combine(ThuMucRieng, "thay-tep.txt");
        string ThuMucSaoLuu => Path.Combine(ThuMucRieng, "sao-luu");
        /// <summary>
        /// Relative paths installed by the last successful swap. Thay reads it to delete files that
        /// the new package no longer contains.
        /// </summary>
        string TepDanhSach => Path.Combine(ThuMucRieng, "danh-sach.txt");
        /// <summary>
        /// Copy of the running updater that Thay refreshes before each swap.
        /// </summary>
        string TepKhoiPhuc => Path.Combine(ThuMucRieng, "khoi-phuc.exe");

        public CapNhat(string goc)
        {
            // Made absolute so later Path.Combine results and the case-insensitive comparisons
            // with process module paths use full paths.
            Goc = Path.GetFullPath(goc);
            ThuMucRieng = Path.Combine(Goc, "cap-nhat");
            Directory.CreateDirectory(ThuMucRieng);
            tepNhatKy = Path.Combine(ThuMucRieng, "nhat-ky.txt");

            // Link được cấu hình tay.
            string linkHoiTep = Path.Combine(Goc, TepMayChu);
            // A missing file leaves updates unconfigured. An empty or whitespace-only file is
            // ignored silently, while other rejected text is logged.
            if (File.Exists(linkHoiTep))
            {
                string noi = File.ReadAllText(linkHoiTep).Trim();
                Uri uri;
                if (Uri.TryCreate(noi, UriKind.Absolute, out uri) && GiaoThucHopLe(uri))
                    linkHoi = uri;
                else if (noi.Length > 0)
                    Ghi("Link cập nhật phải dùng HTTPS. HTTP chỉ dùng trên loopback.");
            }

            // Read once here. DonDep and ChayAsync re-read it after a rollback or a swap changes
            // Game\phien-ban.txt.
            BanDangCo = DocBanDangCo();
        }

        // ---------- Phiên bản ----------
        public static int SoSanh(string a, string b)
        {
            // Compares numeric parts left to right and treats missing parts as zero, so "1.2"
            // equals "1.2.0" and "1.10" is above "1.9" because 10 > 9. The result is clamped to
            // -1, 0 or 1.
            int[] x = TachSo(a), y = TachSo(b);
            for (int i = 0; i < Math.Max(x.Length, y.Length); i++)
            {
                int d = (i < x.Length ? x[i] : 0) - (i < y.Length ? y[i] : 0);
                if (d != 0) return d > 0 ? 1 : -1;
            }
            return 0;
        }

        /// <summary>
        /// Null is read as "0". Any part that int.TryParse rejects, such as empty text, letters or
        /// an overflowing number, becomes 0, so "1.x.3" gives [1, 0, 3].
        /// </summary>
        static int[] TachSo(string v)
        {
            return (v ?? "0").Split('.').Select(s =>
            {
                int n; return int.TryParse(s, out n) ? n : 0;
            }).ToArray();
        }

        // Phiên bản dùng trong đường dẫn/header phải là số rời bằng dấu chấm,
        // không chứa ký tự path hoặc ký tự điều khiển.
        public static bool LaPhienBan(string v)
        {
            // Accepts one to four dot-separated parts of one to four digits each. "1.2.30" passes;
            // "1..2", "1.2.3.4.5" and "12345" fail.
            if (string.IsNullOrEmpty(v) || v.Length > 24) return false;
            string[] ph = v.Split('.');
            return ph.Length <= 4 && ph.All(s => s.Length > 0 && s.Length <= 4 &&
                                                  s.All(char.IsDigit));
        }

        // HTTP chỉ dùng cho loopback/local test, không thể nhắm server bên ngoài.
        static bool GiaoThucHopLe(Uri uri)
        {
            return uri.UserInfo.Length == 0 && uri.Fragment.Length == 0 &&
                   (uri.Scheme == Uri.UriSchemeHttps ||
                    (uri.IsLoopback && uri.Scheme == Uri.UriSchemeHttp));
        }

        // Link tải phải cùng scheme/host/port với link hỏi.
        public bool LinkDuocTin(string url)
        {
            // Only scheme, host and port have to match the query link; the path may differ, so the
            // server can serve packages from any path on the same origin.
            Uri uri;
            return linkHoi != null && Uri.TryCreate(url, UriKind.Absolute, out uri) &&
                   GiaoThucHopLe(uri) && uri.Scheme == linkHoi.Scheme &&
                   uri.Host == linkHoi.Host && uri.Port == linkHoi.Port;
        }

        // ---------- Nhật ký ----------
        public void Ghi(string dong)
        {
            // Every exception is swallowed, so a log that cannot be written never interrupts an
            // update.
            try
            {
                // Nhật ký chỉ dành cho chẩn đoán; quá 256 KB thì xóa để
                // không lớn mãi.
                if (File.Exists(tepNhatKy) &&
                    new FileInfo(tepNhatKy).Length > 256 * 1024)
                    File.Delete(tepNhatKy);
                // Size is checked before the append, so the file can pass 256 KB (262144 bytes) by
                // one line before it is deleted on the next call.
                File.AppendAllText(tepNhatKy,
                    DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + dong + Environment.NewLine,
                    Encoding.UTF8);
            }
            catch (Exception) { }
        }
        /// <summary>
        /// TrangThai can run on a thread-pool thread, because ChayAsync resumes with
        /// ConfigureAwait(false).
        /// </summary>
        void Bao(string s) { Ghi(s); if (TrangThai != null) TrangThai(s); }

        string DocBanDangCo()
        {
            // Chỉ số trong Game\phien-ban.txt mới là bản thực sự có. Tên file
            // trong cap-nhat\ chỉ là "bản vừa tải".
            try
            {
                // Any read failure or invalid content falls through to "0".
                string v = File.ReadAllText(Path.Combine(Goc, "Game", "phien-ban.txt")).Trim();
                if (LaPhienBan(v)) return v;
            }
            catch (Exception) { }
            return "0";
        }

        // ---------- Bản thấp nhất bắt buộc ----------
        string TepMin => Path.Combine(ThuMucRieng, "min.txt");

        // Bản thấp nhất biết được từ lần hỏi máy chủ trước, dùng khi mất mạng.
        public string MinDaBiet()
        {
            // min.txt is written by ChayAsync after each successful query. Null here means no
            // minimum is enforced while offline.
            try
            {
                string v = File.ReadAllText(TepMin).Trim();
                if (LaPhienBan(v)) return v;
            }
            catch (Exception) { }
            return null;
        }

        public bool DuoiMin(string min)
        {
            // A null minimum never blocks. For example, installed "1.2" with minimum "1.3" gives
            // true.
            return min != null && SoSanh(BanDangCo, min) < 0;
        }

        // ---------- Game có trong bộ cài hay không ----------
        public bool CoGame { get { return File.Exists(Path.Combine(Goc, "Game", TenGame)); } }
        // Chỉ vào bản đang có khi không còn kế hoạch thay tệp dở, game có
        // sẵn và không thấp hơn bản bắt buộc.
        public bool DuocVaoBanDangCo
        {
            // A minimum from the latest query takes priority. When no query succeeded or it gave
            // no minimum, the cached value from min.txt is used.
            get { return !File.Exists(TepGiaoDich) && CoGame && !DuoiMin(MoiNhat?.MinPc ?? MinDaBiet()); }
        }

        // ==================================================================
        //  HOẠT ĐỘNG MẠNG
        // ==================================================================
        static HttpClient TaoHttp()
        {
            // The TLS 1.2 and 1.3 flags are OR-ed into the process-wide setting, so protocols that
            // are already enabled stay enabled.
            ServicePointManager.SecurityProtocol |=
                SecurityProtocolType.Tls12 | SecurityProtocolType.Tls13;
            // With redirects off, a 3xx answer is returned as-is and fails the status checks, so
            // requests cannot leave the origin that LinkDuocTin approved. Without decompression,
            // the bytes counted and hashed are the raw package bytes.
            var h = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false,
                                                           AutomaticDecompression = DecompressionMethods.None });
            // Time limits come from linked cancellation sources instead: 12 s in HoiAsync and
            // NhanHeaderZip, and the 30 s read watchdog in TaiAsync.
            h.Timeout = Timeout.InfiniteTimeSpan;   // không để tải bị cắt giữa chừng
            h.DefaultRequestHeaders.UserAgent.ParseAdd("evnoTia/" + PhienBanCapNhat);
            return h;
        }

        // ==================================================================
        //  DỌN DẸP — chạy mỗi lần trước khi làm gì khác
        // ==================================================================
        public void DonDep()
        {
            // 1. Kế hoạch thay tệp còn sót lại (dừng giữa chừng): quay về bản cũ.
            if (File.Exists(TepGiaoDich))
            {
                // Throws LoiCapNhat when the plan is malformed or a backup is missing. ChayAsync
                // turns that into a blocked result.
                PhucHoi();
                BanDangCo = DocBanDangCo();
            }

            // 2. Trình cập nhật tự thay mình để lại bản cũ ".cu-xoa"; xóa
            //    khi được, còn bị khóa thì để lần chạy sau.
            string self = Path.Combine(Goc, "garvilioUpdate.exe");
            // Deletion is attempted only when the updater executable exists at the install root. A
            // locked old copy is left for a later run.
            if (File.Exists(self))
                try { File.Delete(self + ".cu-xoa"); }
                catch (IOException) { } catch (UnauthorizedAccessException) { }

            // 3. Thư mục tạm của đợt trước
            XoaThuMuc(Path.Combine(ThuMucRieng, "giai-nen"));
        }

        // ==================================================================
        //  TÌM BẢN MỚI
        // ==================================================================
        public async Task<ThongTin> HoiAsync(CancellationToken ct)
        {
            using (var http = TaoHttp())
            using (var cts = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                // Chỉ cần một metadata nên giới hạn phản hồi để không chiếm RAM.
                http.MaxResponseContentBufferSize = 64 * 1024;
                // Because GetAsync buffers the whole body by default, this 12 s limit covers both
                // the headers and the content.
                cts.CancelAfter(TimeSpan.FromSeconds(12));
                using (var res = await http.GetAsync(linkHoi, cts.Token).ConfigureAwait(false))
                {
                    // Only 200 is accepted. Redirects, which are not followed, and 204 are both
                    // treated as failures.
                    if (res.StatusCode != HttpStatusCode.OK)
                        throw new IOException("máy chủ trả mã " + (int)res.StatusCode);
                    string json = await res.Content.ReadAsStringAsync().ConfigureAwait(false);
                    if (json.Length > 64 * 1024) throw new IOException("trả lời quá to");
                    return DocThongTin(json);
                }
            }
        }

        /// <summary>
        /// JavaScriptSerializer turns JSON objects into Dictionary&lt;string, object&gt;. A
        /// top-level array or scalar therefore leaves o null and is reported as not JSON.
        /// </summary>
        public ThongTin DocThongTin(string json)
        {
            var o = new System.Web.Script.Serialization.JavaScriptSerializer()
                .DeserializeObject(json) as Dictionary<string, object>;
            if (o == null) throw new IOException("trả lời không phải JSON");
            var t = new ThongTin();
            object pc;
            // The pc section is optional; without it no download is offered. Missing fields
            // default to null, "" or 0 and then fail the checks below.
            if (o.TryGetValue("pc", out pc) && pc is Dictionary<string, object>)
            {
                var d = (Dictionary<string, object>)pc;
                var b = new BanTai
                {
                    Version = d.ContainsKey("version") ? d["version"] as string : null,
                    Url = d.ContainsKey("url") ? d["url"] as string : null,
                    Sha256 = d.ContainsKey("sha256") ? (d["sha256"] as string ?? "").ToLowerInvariant() : "",
                    Size = d.ContainsKey("size") && d["size"] != null ? Convert.ToInt64(d["size"]) : 0
                };
                if (!LaPhienBan(b.Version)) throw new IOException("pc.version sai");
                if (!LinkDuocTin(b.Url)) throw new IOException("Link tải phải cùng máy chủ phiên bản.");
                if (b.Sha256.Length != 64 || !b.Sha256.All(Uri.IsHexDigit))
                    throw new IOException("pc.sha256 sai");
                if (b.Size <= 0 || b.Size > 4L * 1024L * 1024L * 1024L) throw new IOException("pc.size sai");
                t.Pc = b;
            }
            object min;
            // An invalid min.pc is ignored rather than rejecting the whole reply.
            if (o.TryGetValue("min", out min) && min is Dictionary<string, object>)
            {
                object mpc;
                var dMin = (Dictionary<string, object>)min;
                if (dMin.TryGetValue("pc", out mpc) && mpc is string &&
                    LaPhienBan((string)mpc))
                    t.MinPc = (string)mpc;
            }
            // A minimum above the offered version could never be met by installing it. For
            // example, min "2.0" with pc "1.9" is rejected.
            if (t.MinPc != null && t.Pc != null && SoSanh(t.MinPc, t.Pc.Version) > 0)
                throw new IOException("Bản thấp nhất cao hơn bản tải.");
            object gc;
            t.GhiChu = o.TryGetValue("ghiChu", out gc) ? (gc as string ?? "") : "";
            return t;
        }

        // ==================================================================
        //  TẢI + SỬA FILE
        // ==================================================================
        public async Task<KetQua> ChayAsync(CancellationToken ct)
        {
            // Rolling back an interrupted swap must succeed before anything else runs. If it
            // fails, the run is blocked.
            try { DonDep(); }
            catch (Exception e) { Ghi("Lỗi khôi phục: " + e.Message); LyDo = "Chưa khôi phục được bộ cài. Tắt game rồi bấm Thử lại."; return KetQua.Chan; }
            Ghi("Bắt đầu, bản đang có " + BanDangCo);
            Bao("Đang kiểm tra bản mới...");

            try { MoiNhat = await HoiAsync(ct).ConfigureAwait(false); }
            catch (Exception eMayChu)
            {
                // The 12 s timeout in HoiAsync also raises OperationCanceledException, but with ct
                // not cancelled, so it is handled as a connection failure. Only a user cancel is
                // rethrown.
                if (eMayChu is OperationCanceledException && ct.IsCancellationRequested) throw;
                Ghi("loi hoi: " + eMayChu.GetType().Name + " " + eMayChu.Message);
                MoiNhat = null;
                LyDo = "Không kết nối được máy chủ cập nhật.";
                // Offline, the current install may still start if no plan is pending, the game
                // exists, and it is not below the cached minimum.
                return DuocVaoBanDangCo ? KetQua.KhongCanNhung : KetQua.Chan;
            }
            // Cached for offline runs; a failed write is ignored.
            if (MoiNhat.MinPc != null) try { File.WriteAllText(TepMin, MoiNhat.MinPc); } catch (Exception) { }

            BanTai pc = MoiNhat.Pc;
            // Nothing is downloaded when no package is offered, or when the installed version is
            // equal or newer and the game executable exists. A missing executable forces a
            // reinstall even at the same version.
            if (pc == null || SoSanh(BanDangCo, pc.Version) >= 0 && CoGame)
            {
                Ghi("Đang ở bản " + BanDangCo);
                return DuocVaoBanDangCo ? KetQua.MoiNhat : KetQua.Chan;
            }

            Ghi("co ban moi " + pc.Version + ", min " + (MoiNhat.MinPc ?? "-"));
            try
            {
                string zip = await TaiAsync(pc, ct).ConfigureAwait(false);
                Bao("Đang kiểm tệp...");
                // Both sides are lowercase hex. The bad file is deleted so the next attempt
                // downloads from scratch instead of reusing it.
                if (TinhSha256(zip) != pc.Sha256)
                {
                    try { File.Delete(zip); } catch (Exception) { }
                    throw new LoiCapNhat("Tệp tải về bị lỗi (sai mã kiểm). Bấm Thử lại.");
                }
                Bao("Đang giải nén...");
                string moi = GiaiNen(zip, pc.Version);
                // The wait for the game happens only after download and extraction succeed, so the
                // game is needed closed only for the swap itself.
                ChoGameTat();
                Bao("Đang cài bản mới...");
                // Thay either completes or rolls back and throws LoiCapNhat.
                Thay(moi);
                try { File.Delete(zip); } catch (Exception) { }
                XoaThuMuc(Path.Combine(ThuMucRieng, "giai-nen"));
                BanDangCo = DocBanDangCo();
                Ghi("xong, ban " + BanDangCo);
                return KetQua.MoiNhat;
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            { throw; }
            catch (Exception e)
            {
                Ghi("loi cap nhat: " + e.GetType().Name + " " + e.Message);
                // LoiCapNhat messages are already user-facing; any other exception text gets a
                // generic prefix.
                LyDo = e is LoiCapNhat ? e.Message : "Cập nhật lỗi: " + e.Message;
                // Tải/giải nén lỗi thì vẫn vào được bản cũ
                return DuocVaoBanDangCo ? KetQua.Loi : KetQua.Chan;
            }
        }

        async Task<string> TaiAsync(BanTai pc, CancellationToken ct)
        {
            // The version is part of the file name, so a finished package for another version is
            // never taken as this one.
            string tenCat = "garvilio-PC-" + pc.Version + ".zip";
            string dich = Path.Combine(ThuMucRieng, tenCat);
            // ZIP còn đúng kích thước và sha256 thì không cần tải lại.
            if (File.Exists(dich) && new FileInfo(dich).Length == pc.Size && TinhSha256(dich) == pc.Sha256)
                return dich;
            string partial = dich + ".part";
            // The length of the partial file is the resume offset.
            long da = File.Exists(partial) ? new FileInfo(partial).Length : 0;
            // Phần đã tải không thể dài bằng hoặc hơn cả tệp; khi đó tải lại từ đầu.
            if (da >= pc.Size && da > 0) { File.Delete(partial); da = 0; }

            Bao("Đang tải bản mới...");
            using (var http = TaoHttp())
            using (var req = new HttpRequestMessage(HttpMethod.Get, pc.Url))
            {
                // Asks for bytes from offset da to the end.
                if (da > 0) req.Headers.Range = new System.Net.Http.Headers.RangeHeaderValue(da, null);
                HttpResponseMessage res = await NhanHeaderZip(http, req, ct).ConfigureAwait(false);
                using (res)
                {
                    // Resuming requires a 206 answer. A 200 answer to a range request carries the
                    // whole file, so da is reset and the .part file is recreated.
                    bool noiTiep = da > 0 && res.StatusCode == HttpStatusCode.PartialContent;
                    // For da = 400 and size 1000, the answer must state "bytes 400-999/1000". A
                    // different start or total could splice mismatched data.
                    if (noiTiep && (res.Content.Headers.ContentRange == null ||
                                    res.Content.Headers.ContentRange.From != da ||
                                    res.Content.Headers.ContentRange.Length != pc.Size))
                        throw new LoiCapNhat("Máy chủ trả sai phần tải nối tiếp.");
                    if (!noiTiep && res.StatusCode != HttpStatusCode.OK)
                        throw new LoiCapNhat("Tải lỗi (máy chủ trả mã " + (int)res.StatusCode + "). Bấm Thử lại.");

                    // Tải vào .part, đủ kích thước mới đổi tên thành tệp đích.
                    if (!noiTiep) da = 0;
                    using (var tai = await res.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (var ghi = new FileStream(partial, noiTiep ? FileMode.Append : FileMode.Create,
                                                    FileAccess.Write, FileShare.None, 65536))
                    {
                        var dem = new byte[65536];
                        long daTai = da;
                        var sw = Stopwatch.StartNew();
                        while (true)
                        {
                            // ReadAsync của .NET Framework có thể không dừng theo
                            // token: mạng im quá 30 giây thì cắt, người dùng hủy
                            // thì thoát ngay.
                            Task<int> doc = tai.ReadAsync(dem, 0, dem.Length, ct);
                            // Task.Delay shares ct, so a user cancel ends the delay first and
                            // ThrowIfCancellationRequested raises the cancellation. Otherwise, 30
                            // s without data counts as a dropped connection.
                            if (await Task.WhenAny(doc, Task.Delay(30000, ct))
                                            .ConfigureAwait(false) != doc)
                            {
                                ct.ThrowIfCancellationRequested();
                                throw new LoiCapNhat("Mạng đứt khi đang tải. Bấm Thử lại.");
                            }
                            int c = await doc.ConfigureAwait(false);
                            // A read that returns zero bytes means the stream has ended.
                            if (c <= 0) break;
                            daTai += c;
                            // Checked before writing, so bytes beyond the declared size never
                            // reach the .part file.
                            if (daTai > pc.Size) throw new LoiCapNhat("Tệp tải về to hơn khai báo. Bấm Thử lại.");
                            await ghi.WriteAsync(dem, 0, c, ct).ConfigureAwait(false);
                            if (sw.ElapsedMilliseconds > 100)
                            { sw.Restart(); if (TienDo != null) TienDo(daTai, pc.Size); }
                        }
                        if (TienDo != null) TienDo(daTai, pc.Size);
                        // A short body fails here, but the .part file is kept, so the next run
                        // resumes from where this one stopped.
                        if (daTai != pc.Size) throw new LoiCapNhat("Tải chưa hết tệp. Bấm Thử lại.");
                    }
                }
            }
            // The rename happens only after the exact size has arrived. ChayAsync checks the hash
            // afterward.
            if (File.Exists(dich)) File.Delete(dich);
            File.Move(partial, dich);
            return dich;
        }

        // Chỉ chờ header tối đa 12 giây; phần thân đọc sau. Người dùng hủy
        // thì vẫn ném OperationCanceledException.
        static async Task<HttpResponseMessage> NhanHeaderZip(HttpClient http,
            HttpRequestMessage req, CancellationToken ct)
        {
            // With ResponseHeadersRead, this 12 s limit covers only the wait for headers. Reading
            // the body is governed by the watchdog in TaiAsync.
            using (var han = CancellationTokenSource.CreateLinkedTokenSource(ct))
            {
                han.CancelAfter(TimeSpan.FromSeconds(12));
                try
                {
                    return await http.SendAsync(req, HttpCompletionOption.ResponseHeadersRead, han.Token)
                                     .ConfigureAwait(false);
                }
                catch (OperationCanceledException) when (!ct.IsCancellationRequested)
                {
                    // A timeout becomes a user-facing LoiCapNhat. A user cancel passes through
                    // unchanged because of the filter.
                    throw new LoiCapNhat("Máy chủ tải chưa phản hồi. Bấm Thử lại.");
                }
            }
        }

        /// <summary>
        /// Produces 64 lowercase hex characters, the same form that DocThongTin stores for
        /// pc.sha256.
        /// </summary>
        public static string TinhSha256(string tep)
        {
            using (var f = File.OpenRead(tep))
            using (var sha = SHA256.Create())
                return BitConverter.ToString(sha.ComputeHash(f)).Replace("-", "").ToLowerInvariant();
        }

        string GiaiNen(string zip, string version)
        {
            string dich = Path.Combine(ThuMucRieng, "giai-nen");
            // Clears any previous extraction so that leftover files cannot mix into this package.
            XoaThuMuc(dich);
            Directory.CreateDirectory(dich);
            string goc = Path.GetFullPath(dich);
            // Zip có thể mang entry lệch thư mục; so sánh kèm dấu phân cách
            // để thư mục phải khớp chính xác, không chỉ là tiền tố chuỗi.
            string tienToGoc = goc + Path.DirectorySeparatorChar;
            using (var za = ZipFile.OpenRead(zip))
            {
                foreach (var en in za.Entries)
                {
                    // Entry names are normalized to backslashes before they are validated.
                    string rel = en.FullName.Replace('/', '\\');
                    // Trailing separators are trimmed so that directory entries such as "data/"
                    // validate as "data".
                    if (!DuongDanTepHopLe(rel.TrimEnd('\\')))
                        throw new LoiCapNhat("Tệp cập nhật có đường lạ, không cài.");
                    // A name such as "..\x" fails DuongDanTepHopLe already. This resolved-path
                    // check catches anything else that lands outside. The trailing separator in
                    // tienToGoc stops a sibling folder like "giai-nen2" from passing as a prefix match.
                    string dg = Path.GetFullPath(Path.Combine(dich, rel));
                    if (!dg.StartsWith(tienToGoc, StringComparison.OrdinalIgnoreCase))
                        throw new LoiCapNhat("Tệp cập nhật có đường lạ, không cài.");
                    if (en.FullName.EndsWith("/") || en.FullName.EndsWith("\\"))
                        Directory.CreateDirectory(dg);
                    else { Directory.CreateDirectory(Path.GetDirectoryName(dg)); en.ExtractToFile(dg, false); }
                }
            }
            // Zip có thể bọc mọi thứ trong đúng một thư mục gốc.
            string goiNoi = dich;
            // If the executable is not at the top level and the archive holds exactly one folder
            // and no loose files, that folder becomes the package root, for example giai-nen\pkg.
            if (!File.Exists(Path.Combine(goiNoi, TenGame)))
            {
                var thuMucCon = Directory.GetDirectories(goiNoi);
                if (thuMucCon.Length == 1 && Directory.GetFiles(goiNoi).Length == 0)
                    goiNoi = thuMucCon[0];
            }
            if (!File.Exists(Path.Combine(goiNoi, TenGame)))
                throw new LoiCapNhat("Tệp cập nhật thiếu garvilio.exe.");
            string ver = File.Exists(Path.Combine(goiNoi, "Game", "phien-ban.txt"))
                ? File.ReadAllText(Path.Combine(goiNoi, "Game", "phien-ban.txt")).Trim() : "";
            // The package's own version file must match the metadata as exact text, so "1.2" and
            // "1.2.0" count as a mismatch.
            if (ver != version)
                throw new LoiCapNhat("Tệp cập nhật không khớp số bản (" + ver + " / " + version + ").");
            return goiNoi;
        }

        void ChoGameTat()
        {
            // Chỉ tính tiến trình chạy đúng tệp game của bộ cài này.
            string exe = Path.Combine(Goc, "Game", TenGame);
            // Each of the two passes returns as soon as no matching process is found. Otherwise it
            // waits 3 s, and the method throws after the second wait.
            foreach (int lan in new int[] { 0, 1 })   // chờ tối đa hai lần, mỗi lần 3 giây
            {
                bool coGame = false;
                foreach (var p in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(TenGame)))
                {
                    // Reading MainModule can throw for processes it cannot inspect. Those
                    // processes are treated as not matching, and each one is disposed either way.
                    try { if (string.Equals(p.MainModule.FileName, exe, StringComparison.OrdinalIgnoreCase)) coGame = true; }
                    catch (Exception) { }
                    p.Dispose();
                }
                if (!coGame) return;
                Bao("Đang chờ game tắt...");
                Thread.Sleep(3000);
            }
            throw new LoiCapNhat("Game đang mở. Tắt game rồi bấm Thử lại.");
        }

        // Tệp của người chơi và tệp cấu hình: cập nhật không ghi đè, không
        // xóa và không sao lưu chúng.
        public static bool LaDuLieuNguoiChoi(string rel)
        {
            // The Game\ prefix is removed so the same rules apply at both levels. "Game\mod\a.dat"
            // and "mod\a.dat" are both protected.
            string ph = rel.Replace('/', '\\').TrimStart('\\');
            if (ph.StartsWith("Game\\", StringComparison.OrdinalIgnoreCase)) ph = ph.Substring(5);
            string nhom = ph.Split('\\')[0];
            if (nhom.Equals("mod", StringComparison.OrdinalIgnoreCase) ||
                nhom.Equals("cap-nhat", StringComparison.OrdinalIgnoreCase))
                return true;
            // server.txt và tệp máy chủ cập nhật do người dùng cấu hình.
            if (ph.Equals("server.txt", StringComparison.OrdinalIgnoreCase) ||
                ph.Equals(TepMayChu, StringComparison.OrdinalIgnoreCase))
                return true;
            // Only .log files directly in the root or directly in Game are protected. "Game\x.log"
            // matches, but "Game\logs\x.log" does not.
            return ph.EndsWith(".log", StringComparison.OrdinalIgnoreCase) && !ph.Contains("\\");
        }

        /// <summary>
        /// Leading, trailing or doubled backslashes create empty parts and are rejected. ".." ends
        /// with a dot, and ":" is an invalid file-name character, so parent references and drive
        /// paths also fail. Reserved device names fail with or without an extension, for example
        /// "NUL.txt" or "com1".
        /// </summary>
        static bool DuongDanTepHopLe(string rel)
        {
            // Đường tương đối phân cách bằng "\", không có thành phần rỗng,
            // tên lạ hay tên thiết bị của Windows.
            return ! rel.Contains("/") && rel.Split('\\').All(ten =>
                ten.Length > 0 && ! ten.EndsWith(".") && !ten.EndsWith(" ") &&
                ten.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                !Regex.IsMatch(ten, @"^(CON|PRN|AUX|NUL|COM[1-9¹²³]|LPT[1-9¹²³])(\.|$)",
                               RegexOptions.IgnoreCase));
        }

        // Liệt kê đường dẫn tương đối, dùng dấu "\".
        static List<string> LietKe(string goc)
        {
            // Trimming and then adding one backslash gives the same prefix length whether or not
            // the root ends with a separator.
            string g = Path.GetFullPath(goc).TrimEnd('\\') + "\\";
            return Directory.GetFiles(goc, "*", SearchOption.AllDirectories)
                            .Select(f => f.Substring(g.Length).Replace('/', '\\')).ToList();
        }

        /// <summary>
        /// File.Replace needs the destination to exist, hence the two branches. In both cases the
        /// source file is used up. A null backup name means Replace keeps no extra copy.
        /// </summary>
        static void DatTep(string nguon, string dich)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dich));
            // Đích đã có thì thay bằng File.Replace, chưa có thì chuyển tệp.
            if (File.Exists(dich)) File.Replace(nguon, dich, null);
            else File.Move(nguon, dich);
        }

        static void ChepTep(string nguon, string dich)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(dich));
            File.Copy(nguon, dich, true);
        }

        static void GhiKeHoach(string tep, IEnumerable<string> dong)
        {
            // The plan is written to a temporary file, flushed to disk, then moved into place, so
            // a half-written plan is not left under the real name.
            string tam = tep + ".tam";
            using (var f = new FileStream(tam, FileMode.Create, FileAccess.Write, FileShare.None))
            using (var w = new StreamWriter(f))
            {
                foreach (string d in dong) w.WriteLine(d);
                w.Flush(); f.Flush(true);
            }
            DatTep(tam, tep);
        }

        // Ghi nhiều file, có kế hoạch + sao lưu để lần chạy sau có thể quay
        // ngược nếu dừng ở giữa.
        void Thay(string moi)
        {
            // Kế hoạch dở phải được khôi phục trước, không đè bộ sao lưu.
            if (File.Exists(TepGiaoDich))
                throw new LoiCapNhat("Đang chờ khôi phục bộ cài.");
            // Thư mục "cu" là bản sao lưu của trình cập nhật cũ.
            string keCu = Path.Combine(ThuMucRieng, "cu");
            // An old-style backup folder stops the update, so that those backups are not
            // overwritten.
            if (Directory.Exists(keCu)) throw new LoiCapNhat("Còn bản sao lưu từ trình cập nhật cũ. Kiểm tra thư mục cap-nhat.");
            XoaThuMuc(ThuMucSaoLuu);
            // XoaThuMuc swallows errors, so this existence check is what detects a failed cleanup.
            if (Directory.Exists(ThuMucSaoLuu)) throw new LoiCapNhat("Chưa dọn được bản sao lưu.");
            var lstMoi = LietKe(moi).Where(r => !LaDuLieuNguoiChoi(r)).ToList();
            // Old entries are filtered the same way as plan lines. Entries missing from the new
            // package become deletions in the swap.
            var lstCu = File.Exists(TepDanhSach)
                ? File.ReadAllLines(TepDanhSach).Where(r => DuongDanTepHopLe(r) && !LaDuLieuNguoiChoi(r))
                : Enumerable.Empty<string>();
            var tapMoi = new HashSet<string>(lstMoi, StringComparer.OrdinalIgnoreCase);
            var keHoach = new List<string>();
            string selfCu = Path.GetFullPath(Application.ExecutablePath);
            Directory.CreateDirectory(Path.Combine(ThuMucSaoLuu, "tep"));
            // The previous list is backed up so that PhucHoi can restore it along with the files.
            if (File.Exists(TepDanhSach)) ChepTep(TepDanhSach, Path.Combine(ThuMucSaoLuu, "danh-sach.txt"));
            // The new and old paths are merged without duplicates, ignoring case. The root-level
            // game executable from the old list is skipped unless the new package also has it. For
            // new {a, b}, old {b, c} and existing b and c, the plan is "-a", "+b", "+c": c is
            // deleted in the swap and restored on rollback.
            foreach (string rel in lstMoi.Concat(lstCu).Where(r => tapMoi.Contains(r) || !r.Equals(TenGame, StringComparison.OrdinalIgnoreCase)).Distinct(StringComparer.OrdinalIgnoreCase))
            {
                string dang = Path.Combine(Goc, rel); bool coCu = File.Exists(dang);
                if (coCu) ChepTep(dang, Path.Combine(ThuMucSaoLuu, "tep", rel));
                keHoach.Add((coCu ? "+" : "-") + rel);
            }
            // The running updater is copied beside the plan, unless it is already running from
            // that copy.
            if (!string.Equals(selfCu, TepKhoiPhuc, StringComparison.OrdinalIgnoreCase))
            { ChepTep(selfCu, TepKhoiPhuc + ".tam"); DatTep(TepKhoiPhuc + ".tam", TepKhoiPhuc); }
            // The plan is written only after every "+" file has been backed up.
            GhiKeHoach(TepGiaoDich, keHoach);
            try
            {
                foreach (string dong in keHoach)
                {
                    string rel = dong.Substring(1), dich = Path.Combine(Goc, rel);
                    // The running updater is renamed to .cu-xoa before its replacement is placed.
                    // DonDep deletes that copy on a later run.
                    if (string.Equals(dich, selfCu, StringComparison.OrdinalIgnoreCase))
                    { File.Delete(dich + ".cu-xoa"); File.Move(dich, dich + ".cu-xoa"); }
                    if (tapMoi.Contains(rel)) DatTep(Path.Combine(moi, rel), dich);
                    else if (File.Exists(dich)) File.Delete(dich);
                }
                // The order matters: the file list is updated first, and deleting the plan marks
                // success. A stop before the delete makes the next DonDep roll everything back.
                GhiKeHoach(TepDanhSach, lstMoi); File.Delete(TepGiaoDich);
            }
            catch (Exception e) { Ghi(e.Message); PhucHoi(); throw new LoiCapNhat("Không thay được tệp game. Đã giữ bản cũ. Bấm Thử lại."); }
            XoaThuMuc(ThuMucSaoLuu);
        }

        void PhucHoi()
        {
            // Kiểm toàn bộ kế hoạch trước khi thay bất kỳ tệp nào.
            string[] keHoach = File.ReadAllLines(TepGiaoDich);
            // Every line is checked before any file changes. "+Game\a.dat" is valid; a line like
            // "*x", "+..\x" or one naming a protected player file rejects the whole plan.
            if (keHoach.Any(d =>
            {
                if (d.Length < 2 || (d[0] != '+' && d[0] != '-') ||
                    !DuongDanTepHopLe(d.Substring(1)) ||
                    LaDuLieuNguoiChoi(d.Substring(1))) return true;
                return false;
            }))
                throw new LoiCapNhat("Kế hoạch khôi phục không hợp lệ.");

            string tepCu = Path.Combine(ThuMucSaoLuu, "tep");
            // Each "+" line needs its backup copy, so a rollback never stops midway for lack of a
            // source.
            if (!Directory.Exists(tepCu) || keHoach.Any(d =>
                    d[0] == '+' && !File.Exists(Path.Combine(tepCu, d.Substring(1)))))
                throw new LoiCapNhat("Thiếu bản sao lưu để khôi phục.");

            foreach (string d in keHoach)
            {
                string rel = d.Substring(1), dich = Path.Combine(Goc, rel);
                // "-" files did not exist before the swap, so rolling back deletes them.
                if (d[0] == '-') { if (File.Exists(dich)) File.Delete(dich); }
                else TraTep(Path.Combine(tepCu, rel), dich);
            }
            string dsCu = Path.Combine(ThuMucSaoLuu, "danh-sach.txt");
            // If no list existed before the swap, the new one is removed so the install returns to
            // having none.
            if (File.Exists(dsCu)) TraTep(dsCu, TepDanhSach);
            else File.Delete(TepDanhSach);
            // The plan is deleted last, so an interrupted rollback runs again on the next DonDep.
            File.Delete(TepGiaoDich);
            XoaThuMuc(ThuMucSaoLuu);
        }
        void TraTep(string sao, string dich)
        {
            // Files whose contents already match the backup are skipped, so a repeated rollback
            // only reads them.
            if (File.Exists(dich) && TinhSha256(dich) == TinhSha256(sao)) return;
            // The backup is copied to a temporary file, and that copy is moved into place. The
            // backup itself stays intact in case the rollback must run again.
            string tam = Path.Combine(ThuMucRieng, "tra-tep.tam");
            ChepTep(sao, tam); DatTep(tam, dich);
        }

        /// <summary>
        /// Errors are ignored. Callers that must know the folder is gone check afterward, as Thay
        /// does.
        /// </summary>
        static void XoaThuMuc(string d) { try { if (Directory.Exists(d)) Directory.Delete(d, true); } catch (Exception) { } }

        // Mở game; tham số lấy từ biến môi trường SAO7_LAUNCH_ARGS nếu có.
        public bool MoGame()
        {
            // Kế hoạch thay tệp còn dở thì phải khôi phục trước, không mở game.
            if (File.Exists(TepGiaoDich)) return false;
            string exe = Path.Combine(Goc, "Game", TenGame);
            if (!File.Exists(exe)) return false;
            // The variable's value is passed as the argument string verbatim. If it is not set,
            // the game starts with no arguments.
            string dau = Environment.GetEnvironmentVariable("SAO7_LAUNCH_ARGS");
            ProcessStartInfo ps = new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe) };
            ps.Arguments = dau ?? "";
            ps.UseShellExecute = false;   // CreateProcess trực tiếp, không qua shell
            // Only the process handle is released here; the started game keeps running.
            using (var p = Process.Start(ps)) { if (p == null) return false; }
            Ghi("mo game " + BanDangCo);
            return true;
        }
    }
}
