using System;
using System.Drawing;
using System.Threading;
using System.Windows.Forms;

namespace AltaTo
{
    // ===================================================== UI
    class Wizard : Form
    {
        const string ContactText = "EXAMPLE SOFTWARE & SERVICE\r\n" +
            "อาคารตัวอย่าง 1/1 หมู่ 1 ต.ตัวอย่าง อ.ตัวอย่าง จ.ตัวอย่าง 00000\r\n\r\n" +
            "โทร 000-000-0001 (สายหลัก) · 000-000-0002 (สายสอง)\r\n" +
            "ออฟฟิศ 000-000-0003\r\nLINE @examplepos · ผู้ช่วย AI 24 ชม. LINE @examplehelp\r\n" +
            "www.examplepos.example\r\nเวลาทำการ จันทร์–เสาร์ 9.00–17.00";
        const string PrivacyText = "ข้อมูลร้านทั้งหมด (เมนู บิล ยอดขาย สต๊อก สมาชิก รูปภาพ) เก็บอยู่ในเครื่องนี้เท่านั้น — โปรแกรมทำงานบนเครือข่ายภายในร้าน ไม่ใช่ระบบ Cloud POS\r\n\r\n" +
            "โปรแกรมไม่ส่งข้อมูลการขายหรือข้อมูลลูกค้าออกนอกร้าน\r\n\r\n" +
            "เมื่อผู้ขายเปิดระบบตรวจสิทธิ์ (BK Office) โปรแกรมจะส่งเฉพาะ: ชื่อโปรแกรมและรุ่น รหัสติดตั้ง กุญแจสาธารณะของเครื่อง วันติดตั้ง เวลาเข้าใช้ล่าสุด สถานะระงับ และผลการอัปเดตโปรแกรม · เวอร์ชันทดลองส่งจำนวนออร์เดอร์/เมนูที่ใช้ไป · เวอร์ชันเต็มส่งคีย์สิทธิ์ รหัสเครื่อง ชื่อผู้ลงทะเบียน และชื่อกิจการที่ร้านกรอกเอง\r\n\r\n" +
            "ถอนการติดตั้งแล้วข้อมูลร้านยังอยู่ในโฟลเดอร์ข้อมูล จนกว่าร้านจะลบเอง\r\n" +
            "รายละเอียด: PRIVACY_AND_RETENTION.md ในโฟลเดอร์ติดตั้ง";
        Opts o;
        Panel page; Button next, back;
        int step;
        TextBox log;
        CheckBox cbAuto, cbFw, cbSc;
        TextBox tbTarget, tbData;
        Label title;

        public Wizard(Opts opts)
        {
            o = opts;
            Text = Program.AppName + (o.Uninstall ? " — ถอนการติดตั้ง" : " — ติดตั้ง " + Program.Version);
            Font = new Font("Leelawadee UI", 10f);
            ClientSize = new Size(640, 440); FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false; StartPosition = FormStartPosition.CenterScreen; BackColor = Color.White;
            var head = new Panel { Dock = DockStyle.Top, Height = 64, BackColor = Color.FromArgb(21, 101, 192) };
            title = new Label { ForeColor = Color.White, Font = new Font("Leelawadee UI", 15f, FontStyle.Bold), AutoSize = false, Dock = DockStyle.Fill, Padding = new Padding(18, 0, 0, 0), TextAlign = ContentAlignment.MiddleLeft };
            head.Controls.Add(title);
            var btns = new Panel { Dock = DockStyle.Bottom, Height = 60 };
            next = new Button { Size = new Size(150, 40), Location = new Point(472, 10), BackColor = Color.FromArgb(21, 101, 192), ForeColor = Color.White, FlatStyle = FlatStyle.Flat };
            next.Click += delegate { Go(1); };
            back = new Button { Size = new Size(110, 40), Location = new Point(352, 10), Text = "ย้อนกลับ", FlatStyle = FlatStyle.Flat };
            back.Click += delegate { Go(-1); };
            btns.Controls.Add(next); btns.Controls.Add(back);
            page = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18) };
            Controls.Add(page); Controls.Add(btns); Controls.Add(head);
            // The window stays open while the install or uninstall runs, so it is never cut off.
            FormClosing += delegate(object sender, FormClosingEventArgs e) { if (step == 2) e.Cancel = true; };
            Show(0);
        }

        void Link(string text, int x, string body)
        {
            var l = new LinkLabel { Text = text, AutoSize = true, Location = new Point(x, 250), LinkColor = Color.FromArgb(21, 101, 192) };
            l.LinkClicked += delegate { MessageBox.Show(this, body, text, MessageBoxButtons.OK, MessageBoxIcon.Information); };
            page.Controls.Add(l);
        }

        Label L(string t, int y, int h)
        {
            var l = new Label { Text = t, Location = new Point(18, y), Size = new Size(600, h) };
            page.Controls.Add(l); return l;
        }

        void Go(int d)
        {
            if (step == 0 && d > 0 && o.Uninstall) { Show(2); return; }
            if (step == 1 && d > 0)
            {
                o.Target = tbTarget.Text.Trim(); o.Data = tbData.Text.Trim();
                o.NoAutostart = !cbAuto.Checked; o.NoFirewall = !cbFw.Checked; o.NoShortcut = !cbSc.Checked;
            }
            if (step == 3)
            {
                if (!o.Uninstall) { try { System.Diagnostics.Process.Start("http://localhost:" + o.Port + "/"); } catch { } }
                Close(); return;
            }
            Show(step + d);
        }

        void Show(int s)
        {
            step = s; page.Controls.Clear();
            back.Visible = (s == 1);
            next.Enabled = true;
            if (s == 0)
            {
                title.Text = o.Uninstall ? "ถอนการติดตั้ง BK Restaurant POS" : "ยินดีต้อนรับสู่ BK Restaurant POS";
                L(o.Uninstall
                  ? "โปรแกรมจะถูกลบออกจากเครื่องนี้ แต่ข้อมูลร้าน (เมนู บิล สมาชิก ฯลฯ) จะยังเก็บไว้ที่\r\n" + o.Data + "\r\nติดตั้งใหม่ภายหลังแล้วใช้ข้อมูลเดิมต่อได้ทันที"
                  : "ระบบขายหน้าร้านอาหารสำหรับเครือข่ายในร้าน (LAN) — ไม่ใช่ระบบ Cloud POS\r\n\r\n" +
                    "• เครื่องนี้เป็นเครื่องหลัก (เซิร์ฟเวอร์ + ฐานข้อมูล)\r\n" +
                    "• มือถือ/แท็บเล็ตของพนักงานเปิดผ่านเบราว์เซอร์ ไม่ต้องติดตั้งอะไรเพิ่ม\r\n" +
                    "• ติดตั้งทับเวอร์ชันเดิมได้ ข้อมูลร้านไม่หาย (สำรองให้อัตโนมัติก่อนอัปเกรด)\r\n" +
                    "• เวอร์ชันทดลอง: ใช้ได้ทุกฟังก์ชัน ส่งคำสั่งอาหารได้ 100 ครั้ง เพิ่มเมนูเองได้ 20 เมนู — ลงทะเบียนเวอร์ชันเต็มภายหลังได้ ข้อมูลไม่หาย\r\n\r\n" +
                    "หมายเหตุ: ตัวติดตั้งนี้ยังไม่ได้ลงลายเซ็นดิจิทัล (unsigned) — Windows อาจแสดงคำเตือน “Unknown publisher”", 6, 236);
                if (!o.Uninstall)
                {
                    Link("ติดต่อ BK Restaurant POS", 18, ContactText);
                    Link("ข้อมูลความเป็นส่วนตัว", 250, PrivacyText);
                }
                next.Text = o.Uninstall ? "ถอนการติดตั้ง" : "ถัดไป";
            }
            else if (s == 1)
            {
                title.Text = "ตัวเลือกการติดตั้ง";
                L("โฟลเดอร์ติดตั้งโปรแกรม", 6, 22); tbTarget = new TextBox(); tbTarget.Text = o.Target; tbTarget.Location = new Point(18, 30); tbTarget.Width = 600; page.Controls.Add(tbTarget);
                L("โฟลเดอร์เก็บข้อมูลร้าน", 66, 22); tbData = new TextBox(); tbData.Text = o.Data; tbData.Location = new Point(18, 90); tbData.Width = 600; page.Controls.Add(tbData);
                cbAuto = new CheckBox { Text = "เริ่มเซิร์ฟเวอร์อัตโนมัติเมื่อเปิดเครื่อง (แนะนำ)", Checked = !o.NoAutostart, Location = new Point(18, 134), Width = 600 };
                page.Controls.Add(cbAuto);
                cbFw = new CheckBox { Text = "อนุญาตใน Windows Firewall เฉพาะเครือข่ายในร้าน (พอร์ต " + o.Port + " ระบบพนักงาน, " + (o.Port+1) + " HTTPS, " + (o.Port+3) + " QR สั่งอาหารของลูกค้า)", Checked = !o.NoFirewall, Location = new Point(18, 166), Width = 600 };
                page.Controls.Add(cbFw);
                cbSc = new CheckBox { Text = "สร้างทางลัดบนเดสก์ท็อป", Checked = !o.NoShortcut, Location = new Point(18, 198), Width = 600 };
                page.Controls.Add(cbSc);
                next.Text = "ติดตั้ง";
            }
            else if (s == 2)
            {
                title.Text = o.Uninstall ? "กำลังถอนการติดตั้ง..." : "กำลังติดตั้ง...";
                next.Enabled = false; next.Text = "รอสักครู่";
                log = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill, BackColor = Color.FromArgb(246, 244, 239) };
                page.Controls.Add(log);
                Program.OnLog = delegate(string line)
                {
                    try { BeginInvoke(new MethodInvoker(delegate { log.AppendText(line + Environment.NewLine); })); } catch { }
                };
                var t = new Thread(delegate()
                {
                    int rc;
                    try { rc = o.Uninstall ? Installer.Uninstall(o) : Installer.Install(o); }
                    catch (Exception e) { Program.Log("ตัวติดตั้งขัดข้อง: " + e.Message + " — ข้อมูลร้านอยู่ที่ " + o.Data); rc = 99; }
                    BeginInvoke(new MethodInvoker(delegate { Done(rc); }));
                }) { IsBackground = true };
                t.Start();
            }
        }

        void Done(int rc)
        {
            step = 3; next.Enabled = true; back.Visible = false;
            title.Text = rc == 0 ? (o.Uninstall ? "ถอนการติดตั้งเรียบร้อย" : "ติดตั้งเสร็จแล้ว") : (rc == 17 ? "ยังไม่อัปเกรด — ใช้รุ่นเดิมต่อได้" : "ติดตั้งไม่สำเร็จ");
            next.Text = (rc == 0 && !o.Uninstall) ? "เปิดโปรแกรม" : "ปิด";
            if (rc == 0 && !o.Uninstall)
            {
                log.AppendText(Environment.NewLine + "ขั้นต่อไป: เปิดโปรแกรม → เลือก “ทดลองใช้งานโปรแกรม” หรือ “ลงทะเบียนเพื่อเปิดใช้งานเวอร์ชันเต็ม” → ตั้งค่า → เครื่องลูก (สแกน QR ด้วยมือถือ)" + Environment.NewLine);
            }
        }
    }
}
