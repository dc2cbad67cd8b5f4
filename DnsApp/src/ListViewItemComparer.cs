/*
 * Compares two ListView rows by the text of one column, for sorting the list.
 */
using System.Collections;
using System.Windows.Forms;

namespace DnsApp
{
    /// <summary>
    /// Sorts list rows by one column, as numbers or as text, in the given order.
    /// </summary>
    public class ListViewItemComparer : IComparer
    {
        int Column;
        SortOrder Order;
        bool Numeric;

        public ListViewItemComparer(int column, SortOrder order, bool numeric)
        {
            Column = column;
            Order = order;
            Numeric = numeric;
        }

        public int Compare(object X, object Y)
        {
            string A = ((ListViewItem)X).SubItems[Column].Text;
            string B = ((ListViewItem)Y).SubItems[Column].Text;
            int Result;
            long NA, NB;
            // Compares as numbers only when both cells parse: "10" against "9" gives 10 > 9, while
            // text comparison puts "10" first.
            if (Numeric && long.TryParse(A, out NA) && long.TryParse(B, out NB)) Result = NA.CompareTo(NB);
            else Result = string.Compare(A, B);
            // Descending order flips the sign of the comparison.
            return Order == SortOrder.Descending ? -Result : Result;
        }
    }
}
