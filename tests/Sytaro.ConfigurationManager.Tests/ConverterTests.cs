/*
 * Checks that IntToDoubleBindingTypeConverter claims int-to-double pairs, nullable or not, in both
 * directions and declines string pairs. It also checks that the converter turns 7 into 7.0 and
 * 12.0 into 12 and that it refuses null input.
 */
using System;
using Sytaro.Core.UI.Converters;
using Xunit;

namespace Sytaro.ConfigurationManager.Tests
{
    public class ConverterTests
    {
        [Fact]
        public void IntToDoubleBindingTypeConverter_ConvertsBothWays_AndClaimsOnlyThosePairs()
        {
            var converter = new IntToDoubleBindingTypeConverter();

            Assert.True(converter.GetAffinityForObjects(typeof(int), typeof(double?)) > 0);
            Assert.True(converter.GetAffinityForObjects(typeof(double?), typeof(int)) > 0);
            Assert.True(converter.GetAffinityForObjects(typeof(double), typeof(int)) > 0);
            Assert.Equal(0, converter.GetAffinityForObjects(typeof(int), typeof(string)));
            Assert.Equal(0, converter.GetAffinityForObjects(typeof(string), typeof(int)));

            Assert.True(converter.TryConvert(7, typeof(double?), null, out var toView));
            Assert.Equal(7.0, toView);
            Assert.True(converter.TryConvert(12.0, typeof(int), null, out var toViewModel));
            Assert.Equal(12, toViewModel);
            // A null value makes the conversion fail rather than produce 0.
            Assert.False(converter.TryConvert(null, typeof(int), null, out _));
        }
    }
}
