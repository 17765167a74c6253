using System;
using Autodesk.Navisworks.Api;
using Autodesk.Navisworks.Api.Clash;
using Navis = Autodesk.Navisworks.Api;

namespace LorleVan.Shared.Helpers
{
    /// <summary>
    /// Extension helpers that address clash tests through the document's TestsRoot group, so
    /// callers never handle the root group cast themselves.
    /// </summary>
    public static class NavCompat
    {
        public static SavedItemCollection GetTests(
            this DocumentClashTests documentClashTests)
        {
            // Returns only the direct children of the root, so tests nested inside folders are not
            // listed here.
            return ((GroupItem)documentClashTests.Value.TestsRoot).Children;
        }

        public static void AddClashTest(
          this DocumentClashTests dct,
          ClashTest test)
        {
            // Adds a copy, not the passed instance, so later edits to the test object do not reach
            // the document.
            dct.TestsAddCopy((GroupItem)dct.Value.TestsRoot, (SavedItem)test);
        }

        public static void RemoveClashTest(
          this DocumentClashTests dct,
          ClashTest test)
        {
            // The test must be a direct child of the root group, since that is the parent passed
            // to the removal.
            dct.TestsRemove((GroupItem)dct.Value.TestsRoot, (SavedItem)test);
        }

        /// <summary>
        /// Creates a comment with author information
        /// </summary>
        /// <param name="document">The Navisworks document</param>
        /// <param name="body">The comment text</param>
        /// <param name="status">The comment status</param>
        /// <param name="author">The author (will be converted to Assignee)</param>
        /// <returns>A new Comment with the specified properties</returns>
        public static Navis.Comment CreateCommentWithAuthor(
            this Autodesk.Navisworks.Api.Document document,
            string body,
            Navis.CommentStatus status,
            string author)
        {
            // Convert string author to Assignee
            var assignee = new Navis.Assignee { DisplayName = author };

            // Create comment with the converted author
            return document.CreateCommentWithUniqueId(body, status, assignee);
        }
    }
}
