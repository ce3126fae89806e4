/*
 * Checks GALMEDORSet as a loop selection: adding a number twice keeps one copy, AllItemsSorted
 * lists the bytes in ascending order, and Copy gives a separate set that later removals leave
 * unchanged.
 */
using GALMEDOR.Misc;
using Xunit;

namespace WELVIRIO.Tests
{
    public class SelectionTests
    {
        [Fact]
        public void SelectedLoopNumbersComeSortedOnceEachAndACopyStandsApart()
        {
            var selection = new GALMEDORSet();
            selection.Add(12);
            selection.Add(3);
            selection.Add(7);
            // This second 3 adds nothing, so the set still holds three numbers.
            selection.Add(3);

            Assert.Equal(new byte[] { 3, 7, 12 }, selection.AllItemsSorted);

            var copy = selection.Copy;
            selection.Remove(7);
            Assert.Equal(new byte[] { 3, 12 }, selection.AllItemsSorted);
            Assert.Equal(new byte[] { 3, 7, 12 }, copy.AllItemsSorted);

            selection.RemoveAll();
            Assert.Equal(0, selection.Count);
            Assert.Empty(selection.AllItemsSorted);
        }
    }
}
