/*
 * Checks that PropertyBag stores values by name and raises PropertyChanged, with its owner as
 * sender, only when a stored value really changes.
 */
using System.Collections.Generic;
using Obrotro.GroupPolicy.Accessors;
using Xunit;

namespace Obrotro.GroupPolicy.Accessors.Tests
{
    public class PropertyBagTests
    {
        [Fact]
        public void SetRaisesPropertyChangedFromTheOwnerOnlyOnARealChange()
        {
            var owner = new object();
            var bag = new PropertyBag(owner);
            var raised = new List<(object Sender, string Name)>();
            bag.PropertyChanged += (sender, args) => raised.Add((sender, args.PropertyName));

            bag.Set("Count", 3);
            bag.Set("Count", 3);
            bag.Set("Names", new[] { "a", "b" });
            // A List with the same items as the stored array counts as no change: no event is
            // raised, and Get still returns the array's contents.
            bag.Set("Names", new List<string> { "a", "b" });
            bag.Set("Count", 4);

            Assert.Equal(4, bag.Get<int>("Count"));
            Assert.Equal(new[] { "a", "b" }, bag.Get<string[]>("Names"));
            Assert.Null(bag.Get<string>("Missing"));
            Assert.True(bag.ContainsKey("Names"));
            Assert.False(bag.ContainsKey("Missing"));
            Assert.Equal(2, bag.Keys.Count);
            // Three events, not five: the repeated 3 and the equal list raised none.
            Assert.Equal(new[] { (owner, "Count"), (owner, "Names"), (owner, "Count") }, raised);

            // Setting null clears a held value.
            bag.Set<string[]>("Names", null);
            Assert.Null(bag.Get<string[]>("Names"));
            Assert.Equal((owner, "Names"), raised[^1]);
        }
    }
}
