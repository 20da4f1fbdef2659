using System;
using System.Diagnostics;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;

using Dorvodor.WVL2.Controls;
using Dorvodor.WVL2.Hardware;
using Xunit;

// The tests share UDP port 9294, TCP port 1717 and the INI file, so they run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Dorvodor.WVL2.Tests
{
    /// <summary>
    /// Helpers the tests share.
    /// </summary>
    static class TestSupport
    {
        /// <summary>
        /// Pumps this thread's Windows Forms messages, which the managers' Invoke calls need, until
        /// the condition holds or the time is up.
        /// </summary>
        public static bool PumpUntil(Func<bool> condition, int milliseconds)
        {
            Stopwatch stopwatch = Stopwatch.StartNew();

            while (!condition())
            {
                if (stopwatch.ElapsedMilliseconds > milliseconds)
                {
                    return false;
                }

                Application.DoEvents();
                Thread.Sleep(10);
            }

            return true;
        }

        /// <summary>
        /// A control with a handle on this thread, as WvlManager and NetworkAdapterManager need.
        /// </summary>
        public static Control NewOwner()
        {
            Control owner = new Control();
            IntPtr handle = owner.Handle;
            return owner;
        }

        /// <summary>
        /// Raises the tree's node click as a right click on the node, as the mouse would before its
        /// context menu opens.
        /// </summary>
        public static void ClickNode(WvlTreeView treeView, TreeNode node)
        {
            typeof(WvlTreeView).GetMethod("OnNodeMouseClick", BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(treeView, new object[] { new TreeNodeMouseClickEventArgs(node, MouseButtons.Right, 1, 0, 0) });
        }

        /// <summary>
        /// Starts from no stored selection.
        /// </summary>
        public static void DeleteIni()
        {
            File.Delete(WvlManager.Wvl2ExplorerIni);
        }
    }
}
