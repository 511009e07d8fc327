/*
 * Checks single-instance start-up and the password prompt. Two SingleInstanceManager objects
 * sharing a fresh GUID play a running launch and a later one: the first claims the id and listens,
 * and the second hands over its argument. The prompt tests answer the modal dialog from a WinForms
 * timer whose Tick runs inside the dialog's message loop.
 */
using System;
using System.Threading;
using LoginDialogs;
using SingleInstance;
using Xunit;
using Forms = System.Windows.Forms;

namespace GalbeTor.Tests
{
    public class StartTests
    {
        [Fact]
        public void SecondInstanceIsNotFirstAndHandsItsArgumentToTheFirst()
        {
            var id = Guid.NewGuid();
            using (var first = new SingleInstanceManager(id))
            using (var second = new SingleInstanceManager(id))
            {
                var received = new System.Collections.Concurrent.ConcurrentQueue<string>();
                // One signal per expected message; the wait fails after 5 s.
                var got = new CountdownEvent(2);
                Assert.True(first.IsFirstInstance());
                // The handler may run off the test thread, so messages go into a ConcurrentQueue
                // and are counted down.
                first.MessageReceived += (s, e) => { received.Enqueue(e.Message); got.Signal(); };
                first.StartListening();

                Assert.False(second.IsFirstInstance());
                second.SendToFirstInstance(@"E:\dir\file.mp4");
                // An empty argument is delivered too, after the first and in order.
                second.SendToFirstInstance("");

                Assert.True(got.Wait(5000));
                Assert.Equal(new[] { @"E:\dir\file.mp4", "" }, received.ToArray());
            }
        }

        [Fact]
        public void DisposeFreesTheSlotForTheNextLaunch()
        {
            var id = Guid.NewGuid();
            var first = new SingleInstanceManager(id);
            Assert.True(first.IsFirstInstance());
            first.StartListening();
            // Disposing the first manager releases the id, so a manager created afterwards with it
            // becomes first again.
            first.Dispose();

            using (var next = new SingleInstanceManager(id))
            {
                Assert.True(next.IsFirstInstance());
            }
        }

        /// <summary>Acts on the first open form as soon as the modal loop shows it.</summary>
        private static Forms.Timer WhenFormOpens(Action<Forms.Form> act)
        {
            // Ticks every 100 ms until some form is open, then stops before acting so the action
            // runs once; the caller disposes the returned timer.
            var timer = new Forms.Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                if (Forms.Application.OpenForms.Count == 0)
                {
                    return;
                }
                timer.Stop();
                act(Forms.Application.OpenForms[0]);
            };
            timer.Start();
            return timer;
        }

        private static Forms.TextBox FindTextBox(Forms.Form form)
        {
            // Returns the first TextBox placed directly on the form, or null when there is none.
            foreach (Forms.Control c in form.Controls)
            {
                if (c is Forms.TextBox box)
                {
                    return box;
                }
            }
            return null;
        }

        [Fact]
        public void PasswordPromptReturnsTheTypedText()
        {
            string value = "", title = null;
            using (WhenFormOpens(f =>
            {
                title = f.Text;
                FindTextBox(f).Text = "s3cret";
                ((Forms.Button)f.AcceptButton).PerformClick();
            }))
            {
                // The ref value receives the typed text when the prompt is accepted, and the
                // form's caption is the title argument.
                Assert.True(BrowserLoginDialog.PromptForPassword("Password:", "GalbeTor", ref value, true));
            }
            Assert.Equal("s3cret", value);
            Assert.Equal("GalbeTor", title);
        }

        [Fact]
        public void PasswordPromptCancelledReturnsFalseAndKeepsTheValue()
        {
            string value = "before";
            using (WhenFormOpens(f =>
            {
                FindTextBox(f).Text = "typed";
                ((Forms.Button)f.CancelButton).PerformClick();
            }))
            {
                // Cancel returns false even though text was typed.
                Assert.False(BrowserLoginDialog.PromptForPassword("Password:", "GalbeTor", ref value, true));
            }
            // The ref value keeps what it held before the prompt.
            Assert.Equal("before", value);
        }
    }
}
