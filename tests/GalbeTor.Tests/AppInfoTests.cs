/*
 * Checks AppInfo.MoveItem on an observable list: Right and Left shift an item one place, Top moves
 * it to the front, and each call returns the item's new index.
 */
using System.Collections.ObjectModel;
using Application;
using Xunit;

namespace GalbeTor.Tests
{
    public class AppInfoTests
    {
        [Fact]
        public void MoveItemMovesAnItemOneStepAndStopsAtTheEnds()
        {
            var list = new ObservableCollection<string> { "a", "b", "c" };
            Assert.Equal(2, AppInfo.MoveItem(list, "b", AppInfo.MoveDirection.Right));
            Assert.Equal(new[] { "a", "c", "b" }, list);
            // b is already last, so Right leaves a, c, b unchanged and still returns 2; Left on a
            // at index 0 likewise stays at 0.
            Assert.Equal(2, AppInfo.MoveItem(list, "b", AppInfo.MoveDirection.Right));
            Assert.Equal(0, AppInfo.MoveItem(list, "a", AppInfo.MoveDirection.Left));
            Assert.Equal(0, AppInfo.MoveItem(list, "b", AppInfo.MoveDirection.Top));
            Assert.Equal(new[] { "b", "a", "c" }, list);
        }
    }
}
