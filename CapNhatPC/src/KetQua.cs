using System;

namespace CapNhatPC
{
    // Kết quả của CapNhat.ChayAsync.
    public enum KetQua
    {
        MoiNhat,        // đã là bản mới nhất hoặc vừa cập nhật xong
        KhongCanNhung,  // không hỏi được máy chủ nhưng vẫn vào được bản đang có
        Loi,            // cập nhật lỗi nhưng vẫn vào được bản đang có
        Chan            // không được vào game
    }

    // Lỗi có câu báo dành cho người dùng; ChayAsync đưa Message vào LyDo.
    public sealed class LoiCapNhat : Exception
    {
        public LoiCapNhat(string message) : base(message) { }
    }
}
