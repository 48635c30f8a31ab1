/*
 * Checks PathHelper built with "/" as its separator by comparing exact output strings for joining,
 * splitting, root detection and file extensions. The expected values pin down edge cases a caller
 * would otherwise have to guess, such as doubled separators, trailing separators, drive-style
 * roots and dots in folder names.
 */
using Path;
using Xunit;

namespace FrontEnd.Tests
{
    public class PathHelperTests
    {
        private readonly PathHelper _helper = new PathHelper("/");

        [Fact]
        public void JoinAddsASeparatorOnlyWhenNeitherSideHasOne()
        {
            Assert.Equal("/a/b", _helper.Join("/a", "b"));
            Assert.Equal("/a/b", _helper.Join("/a/", "b"));
            Assert.Equal("/a/b", _helper.Join("/a", "/b"));
            // When both sides bring a separator, Join keeps both rather than collapsing them, so
            // "/a/" and "/b" give "/a//b".
            Assert.Equal("/a//b", _helper.Join("/a/", "/b"));
        }

        [Fact]
        public void SplitGivesParentAndName()
        {
            // A parent that is itself a root path keeps its trailing separator: "/c/x" gives
            // "/c/", matching "/c/" being a root below, while "/c/x/y.txt" gives "/c/x" without
            // one.
            Assert.Equal(new[] { "/c/", "x" }, _helper.Split("/c/x"));
            Assert.Equal(new[] { "/c/x", "y.txt" }, _helper.Split("/c/x/y.txt"));
            // A trailing separator is ignored, so "/a/b/" splits like "/a/b".
            Assert.Equal(new[] { "/a", "b" }, _helper.Split("/a/b/"));
            Assert.Equal(new[] { "/", "a" }, _helper.Split("/a"));
            Assert.Equal(new[] { "/", "" }, _helper.Split("/"));
            // A path with no separator gives an empty parent and the whole input as the name.
            Assert.Equal(new[] { "", "y.txt" }, _helper.Split("y.txt"));
        }

        [Fact]
        public void OnlyTheExactRootsAreRootPaths()
        {
            Assert.True(_helper.IsRootPath("/"));
            Assert.True(_helper.IsRootPath("/c/"));
            Assert.True(_helper.IsRootPath("c:\\"));
            // Root detection is case-sensitive: "c:\\" is a root but "C:\\" is not.
            Assert.False(_helper.IsRootPath("C:\\"));
            Assert.False(_helper.IsRootPath("/c"));
            Assert.False(_helper.IsRootPath(""));
            Assert.False(_helper.IsRootPath(null));
        }

        [Fact]
        public void FileExtensionIsWhatFollowsTheLastDot()
        {
            Assert.Equal("txt", _helper.GetFileExtension("/a/b.c.txt"));
            Assert.Equal("", _helper.GetFileExtension("/a/b."));
            Assert.Equal("", _helper.GetFileExtension("/a/b"));
            // Only the last segment counts, so a dot in a folder name gives no extension.
            Assert.Equal("", _helper.GetFileExtension("/a.d/b"));
        }
    }
}
