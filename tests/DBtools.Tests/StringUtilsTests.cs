/*
 * Checks StringUtils.Split and StringUtils.Match on short inputs.
 */
using System.Collections;
using TextUtils;
using Xunit;

namespace DBtools.Tests
{
    public class StringUtilsTests
    {
        [Fact]
        public void SplitFindsDelimitersToTheEndAndKeepsQualifiedText()
        {
            Assert.Equal(new ArrayList { "a", "b", "c" }, StringUtils.Split("a,b,c", ",", "\"", false));
            Assert.Equal(new ArrayList { "x", "y", "z" }, StringUtils.Split("x||y||z", "||", null, false));
            // Qualified text keeps its quotes and inner delimiters. A null qualifier with a
            // two-character delimiter still splits.
            Assert.Equal(new ArrayList { "1", "\"a,b\"", "2" }, StringUtils.Split("1,\"a,b\",2", ",", "\"", false));
        }

        [Fact]
        public void MatchTakesWildcardsOverTheWholeName()
        {
            Assert.True(StringUtils.Match("usp_GetUser", "USP_*", false));
            // True makes the match case-sensitive.
            Assert.False(StringUtils.Match("usp_GetUser", "USP_*", true));
            Assert.False(StringUtils.Match("x_usp_a", "usp_*", false));
            Assert.True(StringUtils.Match("ab", "a?", false));
            Assert.False(StringUtils.Match("abc", "a?", false));
            // Only * and ? are wildcards: dot, plus, parentheses and $ match themselves, and a
            // lone [ gives false instead of throwing.
            Assert.False(StringUtils.Match("abc", "a.c", false));
            Assert.True(StringUtils.Match("a+b(1)$", "A+B(?)$", false));
            Assert.False(StringUtils.Match("a", "[", false));
        }
    }
}
