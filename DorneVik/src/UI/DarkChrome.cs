/*
 * Gives each form and everything inside it the dark treatment, and stops auto-scrolling panels
 * from scrolling sideways. InstallGlobal sets the color mode once and hooks Application.Idle,
 * which hands each form not yet in the weak table to Attach. Attach records the control and guards
 * non-form scrollable containers against sideways scrolling. It also re-applies the dark control
 * theme whenever a handle is created, and walks current and future children.
 * GuardHorizontalOverflow only queues work; FitHorizontally does the capping on a later
 * message-loop turn, so the Layout events its own changes raise feed back into a bounded number of
 * passes.
 */
using System.Runtime.CompilerServices;
using System.Windows.Forms.Layout;
using DorneVik.Native;

namespace DorneVik.UI;

// Applies the dark chrome to every form the app opens: dark title bar on the form, then a
// ControlAdded walk that darkens the scrollbars of scrollable containers and list/text controls.
// Tracks attached controls in a weak table so closed forms don't leak.
internal static class DarkChrome
{
    /// <summary>
    /// Keys are held weakly and the value object carries nothing; being a key is what marks a
    /// control as attached, so a second Attach returns early and no handler is wired twice.
    /// </summary>
    private static readonly ConditionalWeakTable<Control, object> Attached = new();
    private static bool _globalInstalled;

    // Switches the app to dark color mode and, on every idle pass, attaches any open form
    // that has not been seen yet so its non-client area and scrollbars go dark too.
    public static void InstallGlobal()
    {
        if (_globalInstalled)
        {
            return;
        }

        // Set before hooking Idle so a repeated call returns without adding a second handler.
        _globalInstalled = true;
        try
        {
            Application.SetColorMode(SystemColorMode.Dark);
        }
        catch (Exception)
        {
        }

        Application.Idle += (_, _) =>
        {
            try
            {
                foreach (Form form in Application.OpenForms)
                {
                    // Idle fires repeatedly, but a form already in the table is skipped, so each
                    // form gets its HandleCreated handler and Attach once.
                    if (!Attached.TryGetValue(form, out _))
                    {
                        if (form.IsHandleCreated)
                        {
                            NativeMethods.TryEnableModernWindowChrome(form.Handle);
                        }

                        // The immediate call only reaches the current handle; this handler covers
                        // handles recreated later.
                        form.HandleCreated += (_, _) => NativeMethods.TryEnableModernWindowChrome(form.Handle);
                        Attach(form);
                    }
                }
            }
            catch (InvalidOperationException)
            {
                // The open-form collection can change during enumeration.
            }
        };
    }

    public static void Attach(Control root)
    {
        if (Attached.TryGetValue(root, out _))
        {
            return;
        }

        // Recorded before any handler is wired, so reentry for the same control stops at the check
        // above.
        Attached.Add(root, new object());

        // Keep the layout from spilling sideways: any control that pushes the container
        // into horizontal scrolling is capped so it wraps or shrinks instead.
        if (root is ScrollableControl container && root is not Form)
        {
            GuardHorizontalOverflow(container);
        }

        if (NeedsDarkTheme(root))
        {
            // DarkMode_Explorer only hits existing handles; re-apply whenever one is (re)created.
            if (root.IsHandleCreated)
            {
                NativeMethods.TryApplyDarkControlTheme(root.Handle);
            }

            root.HandleCreated += (_, _) => NativeMethods.TryApplyDarkControlTheme(root.Handle);
        }

        root.ControlAdded += (_, e) =>
        {
            if (e.Control != null)
            {
                Attach(e.Control);
            }
        };

        foreach (Control child in root.Controls)
        {
            Attach(child);
        }
    }

    // Keeps any ScrollableControl from scrolling sideways: after layout, resize or handle
    // creation (at most four passes in a row) controls that grew past its right edge are
    // capped and the horizontal scrollbar is removed. Vertical scrolling is untouched.
    private static void GuardHorizontalOverflow(ScrollableControl container)
    {
        bool pending = false;
        int passes = 0;

        void Schedule()
        {
            // Nothing is queued when a fit is already pending, four passes ran since the last
            // reset, there is no handle to BeginInvoke on, or AutoScroll is off.
            if (pending || passes >= 4 || !container.IsHandleCreated || container.IsDisposed || !container.AutoScroll)
            {
                return;
            }

            pending = true;
            passes++;
            // Deferred so the fit runs after the current layout has finished and sizes are
            // settled.
            container.BeginInvoke(() =>
            {
                pending = false;
                try
                {
                    FitHorizontally(container);
                }
                catch (Exception exception) when (exception is InvalidOperationException or ArgumentException)
                {
                    // The container was detached mid-layout; the next layout re-evaluates it.
                }
            });
        }

        container.Layout += (_, _) => Schedule();
        // Resize, ControlAdded and HandleCreated reset the counter because they change the width
        // or the children; plain Layout does not, which is what ends the feedback from the fit's
        // own resizing.
        container.Resize += (_, _) =>
        {
            passes = 0;
            Schedule();
        };
        container.ControlAdded += (_, _) => passes = 0;
        container.HandleCreated += (_, _) =>
        {
            passes = 0;
            Schedule();
        };
    }

    internal static void FitHorizontally(ScrollableControl container)
    {
        if (container.IsDisposed || !container.AutoScroll)
        {
            return;
        }

        int contentLeft = container.Padding.Left;
        int contentRight = container.ClientSize.Width - container.Padding.Right;
        // With under 40 pixels of content width, capping would only crush children, so nothing is
        // changed.
        if (contentRight - contentLeft < 40)
        {
            return;
        }

        // AutoScrollPosition.X is zero or negative; negated, it is the scrolled distance, added to
        // child coordinates to get unscrolled positions.
        int scrollX = -container.AutoScrollPosition.X;
        bool changedLayout = false;
        container.SuspendLayout();
        try
        {
            foreach (Control child in container.Controls)
            {
                if (!child.Visible || child.Dock != DockStyle.None)
                {
                    continue;
                }

                int visibleLeft = child.Left + scrollX;
                // Example: content right 500, child Left 120, margin 3, no scroll gives maxWidth
                // 377; children already inside 500, or with under 40 pixels to spare, are skipped.
                int maxWidth = contentRight - visibleLeft - child.Margin.Right;
                if (child.Right + scrollX + child.Margin.Right <= contentRight || maxWidth < 40)
                {
                    continue;
                }

                // An auto-sized label ignores Width, so its MaximumSize is capped instead; height
                // 0 lets it grow taller as it wraps.
                if (child is Label { AutoSize: true } label)
                {
                    if (label.MaximumSize.Width != maxWidth)
                    {
                        label.MaximumSize = new Size(maxWidth, 0);
                        changedLayout = true;
                    }
                }
                else if (!child.AutoSize)
                {
                    // Fixed-size controls are narrowed but never below their MinimumSize width;
                    // other auto-sized controls are left alone.
                    int newWidth = Math.Max(child.MinimumSize.Width, maxWidth);
                    if (child.Width != newWidth)
                    {
                        child.Width = newWidth;
                        changedLayout = true;
                    }
                }
            }
        }
        finally
        {
            // Layout is performed only when a width actually changed.
            container.ResumeLayout(changedLayout);
        }

        if (container.HorizontalScroll.Visible)
        {
            // The vertical offset is captured before AutoScroll is toggled and re-applied after,
            // with horizontal pinned to 0.
            int verticalOffset = -container.AutoScrollPosition.Y;
            container.AutoScroll = false;
            container.HorizontalScroll.Maximum = 0;
            container.HorizontalScroll.Visible = false;
            container.HorizontalScroll.Enabled = false;
            container.AutoScroll = true;
            if (verticalOffset > 0)
            {
                container.AutoScrollPosition = new Point(0, verticalOffset);
            }
        }
    }

    private static bool NeedsDarkTheme(Control control)
    {
        // Containers qualify only when they can show scrollbars or are forms; the listed control
        // types always qualify.
        return control switch
        {
            ScrollableControl scrollable => scrollable.AutoScroll || control is Form,
            ListBox or TextBoxBase or ListView or TreeView or DataGridView or ScrollBar or ComboBox => true,
            _ => false,
        };
    }
}
