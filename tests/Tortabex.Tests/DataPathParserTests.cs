/*
 * Pins DSPathParser's behaviour on small paths: parsing into key and property items, normalising
 * separators, splitting off the parent, ordering by depth, relative paths between keys and name
 * checks.
 */
using System;
using System.IO;
using Tortabex.Data.Common;
using Xunit;

namespace Tortabex.Tests
{
    public class DataPathParserTests
    {
        [Fact]
        public void ParsePath()
        {
            // In the verbatim string, a doubled backslash separates keys as / does, and a key may
            // follow a property after /. A colon right after a colon or right before / is a syntax
            // error.
            DSPathParser.DSPathItem[] items = DSPathParser.ParsePath(@"a\\b:p/c");
            Assert.Equal("[key] a|[key] b|[property] p|[key] c", string.Join("|", (object[])items));
            Assert.Throws<InvalidPathSyntaxException>(() => DSPathParser.ParsePath("a::b"));
            Assert.Throws<InvalidPathSyntaxException>(() => DSPathParser.ParsePath("a:/b"));
        }

        [Theory]
        [InlineData(@"\a\\b", "a/b")]
        [InlineData("a:p", "a:p")]
        [InlineData("a:p/b", "a:p/b")]
        public void NormalizePath(string path, string expected)
        {
            // A leading backslash is dropped and a doubled one becomes a single /, while a
            // property part stays as written.
            Assert.Equal(expected, DSPathParser.NormalizePath(path));
        }

        [Fact]
        public void ParentPaths()
        {
            string child;
            Assert.Equal("a/b", DSPathParser.GetParentPath("a/b:p", true, out child));
            // The child comes back with its leading colon.
            Assert.Equal(":p", child);
            Assert.Equal("a/b", DSPathParser.ExtractParentPath("a/b:p"));
            Assert.Equal("", DSPathParser.ExtractParentPath("abc"));
        }

        [Fact]
        public void SortPathsByDepth()
        {
            Assert.Equal(new[] { "a", "a/b:p", "a/b/c/d" }, DSPathParser.SortPaths(new[] { "a/b/c/d", "a/b:p", "a" }));
        }

        [Fact]
        public void BuildRelativePath()
        {
            char s = Path.DirectorySeparatorChar;
            // From a/b/c it goes up two levels to a, then down to d, joined with the platform's
            // separator; paths with no common start throw ArgumentException.
            Assert.Equal(".." + s + ".." + s + "d", DSPathParser.BuildRelativePath("a/b/c", "a/d", true));
            Assert.Equal(".." + s + "..", DSPathParser.BuildRelativePath("a/b/c", "a", true));
            Assert.Throws<ArgumentException>(() => DSPathParser.BuildRelativePath("a/b", "x/y", true));
        }

        [Fact]
        public void CheckNamePath()
        {
            DSPathParser.CheckNamePath("name");
            Assert.Throws<InvalidPathSyntaxException>(() => DSPathParser.CheckNamePath("a:b"));
            Assert.Throws<InvalidPathSyntaxException>(() => DSPathParser.CheckNamePath("a\0b"));
            // An empty name is reported as ArgumentNullException, not as a syntax error.
            Assert.Throws<ArgumentNullException>(() => DSPathParser.CheckNamePath(""));
        }
    }
}
