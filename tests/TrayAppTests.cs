/*
 * xUnit tests that drive a TrayApp through reflection. They call its nonpublic HookCallback with a
 * shared unmanaged MSLLHOOKSTRUCT buffer, click its context-menu items by index, and post
 * WM_HOTKEY straight to its window's WndProc. A polling timer started before a dialog-opening
 * click answers that modal dialog from inside its message loop. With gives each test a fresh app
 * and always ends its thread.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Xunit;

namespace ClickTamerApp
{
    public class TrayAppTests
    {
        /// <summary>
        /// 32 bytes fits the 64-bit MSLLHOOKSTRUCT. All tests share it, and each Hook call rewrites
        /// both fields it uses.
        /// </summary>
        static readonly IntPtr hookStruct = Marshal.AllocHGlobal(32);
        /// <summary>
        /// The method is looked up on the declaring type t, not on o's runtime type, so protected
        /// members such as Control.OnKeyDown and NativeWindow.WndProc are reachable.
        /// </summary>
        static object Call(object o, Type t, string method, params object[] args) { return t.GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(o, args); }
        static void Key(Form f, Keys k) { Call(f, typeof(Control), "OnKeyDown", new KeyEventArgs(k)); }
        static ToolStripItem Item(TrayApp app, int i) { return app.icon.ContextMenuStrip.Items[i]; }
        /// <summary>
        /// ExitThread sits in finally so a failing assertion still ends the app.
        /// </summary>
        static void With(Action<TrayApp> test) { var app = new TrayApp(); try { test(app); } finally { app.ExitThread(); } }

        // 훅 프로시저에 MSLLHOOKSTRUCT를 넘긴다: 버리면 true
        static bool Hook(TrayApp app, int msg, uint time, uint mouseData = 0)
        {
            // Offset 8 is mouseData, whose high word names the X button, hence 1 << 16 and 2 << 16
            // below. Offset 16 is the event time in ms.
            Marshal.WriteInt32(hookStruct, 8, (int)mouseData); Marshal.WriteInt32(hookStruct, 16, (int)time);
            // nCode 0 asks the hook to process the event, and a nonzero result means the event was
            // swallowed.
            return (IntPtr)Call(app, typeof(TrayApp), "HookCallback", 0, (IntPtr)msg, hookStruct) != IntPtr.Zero;
        }

        // 모달 창이 뜨면 그 루프 안에서 act를 실행한다
        static void When(string formType, Action<Form> act)
        {
            // Ticks run inside the dialog's modal loop, which keeps pumping messages while
            // PerformClick blocks.
            var t = new Timer { Interval = 50, Enabled = true };
            t.Tick += (s, e) =>
            {
                var f = Application.OpenForms.Cast<Form>().LastOrDefault(x => x.GetType().Name == formType && x.Visible);
                // The timer is disposed before act, so act runs once even when it opens another
                // modal.
                if (f != null) { t.Dispose(); act(f); }
            };
        }

        [Fact]
        public void MenuAndHotkey_ToggleFilter() => With(app =>
        {
            Assert.Equal("클릭 간격: 80ms|토글 핫키: pause", Item(app, 1).Text + "|" + Item(app, 2).Text);
            // 0x0312 is WM_HOTKEY with hotkey id 1.
            Call(app.win, typeof(NativeWindow), "WndProc", Message.Create(app.win.Handle, 0x0312, (IntPtr)1, IntPtr.Zero));
            Assert.False(((ToolStripMenuItem)Item(app, 0)).Checked);
            Assert.Equal("ClickTamer — 필터 꺼짐", app.icon.Text);
            // With the filter off, two presses 10ms apart both pass.
            Assert.False(Hook(app, 0x201, 1000) | Hook(app, 0x201, 1010));
            Item(app, 0).PerformClick();
            Assert.True(app.FilterOn);
        });

        [Fact]
        public void Filter_DropsChatterPerButtonWithItsRelease() => With(app =>
        {
            Assert.False(Hook(app, 0x201, 1000) | Hook(app, 0x202, 1010));
            // 1050 is 50ms after the passed press at 1000, under 80ms, so it is dropped.
            Assert.True(Hook(app, 0x201, 1050));
            Assert.False(Hook(app, 0x204, 1055));                  // 오른쪽은 따로
            Assert.True(Hook(app, 0x202, 1060));                   // 버린 누름의 떼기
            // 1080 is exactly 80ms after the last passed press at 1000, not after the dropped one,
            // so it passes.
            Assert.False(Hook(app, 0x201, 1080) | Hook(app, 0x202, 1090)); // 통과한 누름에서 80ms
            // X1 and X2 are separate buttons. X2 again at 2030 is only 20ms later.
            Assert.False(Hook(app, 0x20B, 2000, 1 << 16) | Hook(app, 0x20B, 2010, 2 << 16));
            Assert.True(Hook(app, 0x20B, 2030, 2 << 16));
            // The unsigned gap wraps: 20 minus (uint.MaxValue - 10) is 31ms, so the second press
            // is dropped.
            Assert.False(Hook(app, 0x207, uint.MaxValue - 10));
            Assert.True(Hook(app, 0x207, 20));
        });

        [Fact]
        public void Interval_SetFromMenu() => With(app =>
        {
            // This is registered first because the menu click blocks in ShowDialog.
            When("IntervalForm", f => { f.Controls.OfType<NumericUpDown>().Single().Value = 20; ((Button)f.AcceptButton).PerformClick(); });
            Item(app, 1).PerformClick();
            // With a 20ms interval, 30ms passes and 10ms more is dropped.
            Assert.False(Hook(app, 0x201, 1000) | Hook(app, 0x201, 1030));
            Assert.True(Hook(app, 0x201, 1040));
        });

        [Fact]
        public void Hotkey_SetFromMenuAndFailedKeyKeepsOld() => With(app =>
        {
            When("KeyCaptureForm", f => Key(f, Keys.Q | Keys.Control));
            Item(app, 2).PerformClick();
            Assert.Equal("토글 핫키: ctrl+q", Item(app, 2).Text);
            string title = null;
            // The message box timer must exist before the key press that triggers the failure box.
            When("KeyCaptureForm", f => { When("MessageBoxForm", m => { title = m.Text; m.Close(); }); Key(f, Keys.Home); });
            Item(app, 2).PerformClick();                           // 대역은 Home을 등록하지 못한다
            Assert.Equal("ClickTamer ctrl+q", title + " " + app.HotkeyText);
            // MOD_ALT 1 + MOD_CONTROL 2 + MOD_SHIFT 4 = 7.
            Assert.Equal(7u, TrayApp.Modifiers("ctrl+alt+shift+f5"));
        });

        [Fact]
        public void KeyCapture_TextModifierOnlyAndEscape()
        {
            var f = new KeyCaptureForm("", "", true);
            // A lone modifier key leaves the dialog open.
            Key(f, Keys.ControlKey | Keys.Control);
            Assert.Equal(DialogResult.None, f.DialogResult);
            Key(f, Keys.F5 | Keys.Control | Keys.Alt | Keys.Shift);
            Assert.Equal("ctrl+alt+shift+f5", f.HotkeyText);
            // With the third argument false, modifiers are left out of the text.
            Key(f = new KeyCaptureForm("", "", false), Keys.D7 | Keys.Control);
            Assert.Equal("7", f.HotkeyText);
            Key(f = new KeyCaptureForm("", "", true), Keys.Escape);
            Assert.Equal(DialogResult.Cancel, f.DialogResult);
        }

        [Fact]
        public void ClickTest_ShowsLiveFilterState() => With(app =>
        {
            Item(app, 3).PerformClick();
            var f = Application.OpenForms.OfType<ClickTestForm>().Single();
            Item(app, 0).PerformClick();
            // Messages are pumped rather than slept so the form's timers can refresh its label.
            for (var t = DateTime.Now; DateTime.Now - t < TimeSpan.FromMilliseconds(700);) Application.DoEvents();
            Assert.Contains("필터 꺼짐 ○ — pause로", f.Controls[0].Text);
            f.Close();
        });

        [Fact]
        public void Exit_HidesIconAndEndsLoop() => With(app =>
        {
            bool ended = false;
            app.ThreadExit += (s, e) => ended = true;
            // The handler above records the ThreadExit that ExitThread raises.
            Item(app, 5).PerformClick();
            Assert.True(ended && !app.icon.Visible);
        });
    }
}
