/*
 * Mutable data record pairing an identifier and a WPF rectangle with a kind, sort number and
 * enabled flag, which starts true.
 */
using System.Windows;

namespace ChiliSetup {
    public sealed class Hot {
        public string Id;
        public Rect R;
        public HotKind Kind;
        public int Order;
        public bool Enabled = true;
    }
}
