/*
 * Checks that licences which cannot be read or verified are refused and leave the library
 * unlicensed, where creating a 4096×2049 image throws while 4096×2048 still works. Licence XML is
 * passed as a UTF-8 stream, and the file-based SetLicence overloads are tried with paths that do
 * not exist.
 */
using System;
using System.IO;
using System.Text;
using Localization;
using RenveFen.Imaging;
using Xunit;

namespace RenveFen.Imaging.Tests
{
    public class LicenceTests
    {
        private static Stream Licence(string xml)
        {
            return new MemoryStream(Encoding.UTF8.GetBytes(xml));
        }

        private static void AssertStillUnlicensed()
        {
            Assert.Equal(4096, BitmapImage.Create(4096, 2048).Width);
            Assert.Throws<InvalidOperationException>(() => BitmapImage.Create(4096, 2049));
        }

        [Fact]
        public void ALicenceWithoutItsFieldsIsAFormatError()
        {
            // These attributes are not the field names the library reads, so parsing stops with
            // FormatException.
            Assert.Throws<FormatException>(() => BatchImagePro.SetLicence(Licence("<licence key=\"a\" name=\"b\"/>")));
            AssertStillUnlicensed();
        }

        [Fact]
        public void ALicenceWhoseFieldsCannotBeCheckedIsRefusedByTheValidator()
        {
            // The element and field names come from the string table, like the library's own.
            var xml = $"<{StringTable.GetString000()} {StringTable.GetString001()}=\"AAAAAAAAAAAAAAAAAAAAAA==\" {StringTable.GetString002()}=\"Someone\"/>";
            var error = Record.Exception(() => BatchImagePro.SetLicence(Licence(xml)));
            Assert.NotNull(error);
            // The fields are found this time, so the failure comes from checking them and must not
            // be the FormatException of the test above.
            Assert.IsNotType<FormatException>(error);
            AssertStillUnlicensed();
        }

        [Fact]
        public void MissingLicenceFilesAreRefused()
        {
            var missing = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".xml");
            Assert.Throws<FileNotFoundException>(() => BatchImagePro.SetLicence(missing));
            var besideAssembly = Assert.Throws<FileNotFoundException>(() => BatchImagePro.SetLicence());
            // With no path the file is looked for under the application's base directory, as the
            // exception's file name shows.
            Assert.StartsWith(AppContext.BaseDirectory, besideAssembly.FileName);
            AssertStillUnlicensed();
        }
    }
}
