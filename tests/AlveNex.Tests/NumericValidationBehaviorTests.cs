/*
 * Checks that NumericValidationBehavior keeps digit-only text and drops a typed non-digit: "12a"
 * becomes "12", not the earlier "123".
 */
using AlveNex.Behaviors;
using Xamarin.Forms;
using Xunit;

namespace AlveNex.Tests
{
    public class NumericValidationBehaviorTests
    {
        [Fact]
        public void KeepsDigitsAndUndoesANonDigit()
        {
            var entry = new Entry();
            entry.Behaviors.Add(new NumericValidationBehavior());

            entry.Text = "123";
            Assert.Equal("123", entry.Text);

            entry.Text = "12a";
            Assert.Equal("12", entry.Text);
        }
    }
}
