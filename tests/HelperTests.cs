/*
 * Checks the string extensions that split an MDX tuple into members and cut a member back to its
 * dimension, hierarchy or level. Also checks the Master helpers that turn column numbers into
 * Excel letters and addresses.
 */
using System;
using System.Linq;
using RalbeNo.Controller;
using Xunit;

namespace RalbeNo.Tests
{
    /// <summary>The MDX and Excel-address helpers.</summary>
    public class HelperTests
    {
        [Fact]
        public void MembersOfATupleKeepDefaultMembersAndEscapedBrackets()
        {
            // A doubled closing bracket stays inside the member name, the space after a comma is
            // dropped, and DEFAULTMEMBER passes through unchanged.
            Assert.Equal(new[] { "[Measures].[Sum of Amount]", "[Sales].[Region].DEFAULTMEMBER", "[Sales].[Product].&[A]]B]" },
                "([Measures].[Sum of Amount],[Sales].[Region].DEFAULTMEMBER, [Sales].[Product].&[A]]B])".MDXMembersOf().ToArray());
            // ToList enumerates the result, so any FormatException for a missing parenthesis or
            // bracket is raised inside Assert.Throws.
            Assert.Throws<FormatException>(() => "([Sales].[Region].&[North]".MDXMembersOf().ToList());
            Assert.Throws<FormatException>(() => "[Sales].[Region].&[North])".MDXMembersOf().ToList());
            Assert.Throws<FormatException>(() => "([Sales].[Region].&[North)".MDXMembersOf().ToList());
        }

        [Fact]
        public void DimensionHierarchyAndLevelOfAMember()
        {
            string member = "[Sales].[Region].[Region].&[North]";
            Assert.Equal("[Sales]", member.MDXDimensionOf());
            Assert.Equal("[Sales].[Region]", member.MDXHierarchyOf());
            Assert.Equal("[Sales].[Region].[Region]", member.MDXLevelOf());
        }

        [Fact]
        public void ExcelColumnNamesAndAddresses()
        {
            // Column numbers are 1-based: 26 gives Z and 27 rolls over to AA.
            Assert.Equal(new[] { "A", "Z", "AA", "AZ" }, new[] { 1, 26, 27, 52 }.Select(Master.GetExcelColumnName));
            Assert.Equal("B3:D3", Master.GetExcelAddressOf(3, 2, 4));
            string param;
            // The out overload leaves the row as a placeholder and returns that placeholder in
            // param.
            Assert.Equal("A<R>:C<R>", Master.GetExcelAddressOf(1, 3, out param));
            Assert.Equal("<R>", param);
        }
    }
}
