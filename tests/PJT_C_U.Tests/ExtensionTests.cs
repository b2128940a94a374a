/*
 * Pins down To<T> for header values: separators accepted, unparsable numbers give zero, "0" false,
 * "TRUE" true, eight- or fourteen-digit dates, null becomes an empty string.
 */
using System;
using Xunit;

namespace PJT_C_U.Tests
{
    public class ExtensionTests
    {
        [Fact]
        public void To_ConvertsHeaderValues()
        {
            Assert.Equal(1234567L, "1,234,567".To<long>());
            Assert.Equal(0, "abc".To<int>());
            Assert.False("0".To<bool>());
            Assert.True("TRUE".To<bool>());
            Assert.Equal(new DateTime(2026, 12, 14), "20261214".To<DateTime>());
            Assert.Equal(new DateTime(2026, 12, 14, 1, 2, 3), "20261214010203".To<DateTime>());
            Assert.Equal("", ((object)null).To<string>());
        }
    }
}
