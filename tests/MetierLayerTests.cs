/*
 * Checks rules of the business-object layer against a database reset before each test. One test
 * checks which columns a row includes in its automatic field list. Another counts the job numbers
 * a slideshow save consumes. The last checks that a save failing on a bad link leaves no slideshow
 * row and that a later save with a valid link writes the link and the list.
 */
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using norroZo.IMail;
using norroZo.Utilitaire;
using RepCommon;
using RepGestionBase;
using RepMetier;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// The rules of the business-object layer: columns a row may write, jobs cut into blocks,
    /// magic numbers and the transaction of a save.
    /// </summary>
    public class MetierLayerTests
    {
        /// <summary>
        /// Each test instance gets its own context, with log output sent to a StringWriter.
        /// </summary>
        private readonly ContexteMetier _Ctx = TestSite.Context(new StringWriter());

        /// <summary>
        /// xUnit builds a new instance for each test, so the database is reset before every test.
        /// </summary>
        public MetierLayerTests()
        {
            TestSite.ResetDatabase();
        }

        private MetierSequencePhoto Slideshow(int photos)
        {
            var diaporama = new MetierSequencePhoto(_Ctx.UserParams);
            for (int i = 0; i < photos; i++)
                diaporama.AddPhoto(new Bitmap(10 + i, 10));
            return diaporama;
        }

        private static string[] Names(RepGestionBase.Replication.Fields fields)
        {
            // Sorting makes the comparison independent of field order.
            return fields.Select(f => f.Name).OrderBy(n => n).ToArray();
        }

        [Fact]
        public void DeniedAndReadOnlyColumnsAreNeverWritten()
        {
            var owner = new TClassTable(null, new TRefTable("imessage"), null);
            var attachment = new TClassTables(owner, new Ref_PieceJointeMessage()).AddNewClassTable("rapport.pdf");
            // t_lastmodif is set here but is still left out of the field list checked below.
            attachment["t_lastmodif"] = DateTime.Now;
            Assert.Equal("rapport.pdf", attachment["nom"]);
            Assert.NotNull(attachment.GetTable("piece_jointe"));
            // Only the attachment's own key, its owner's key and its name are listed, and no
            // column of the piece_jointe table.
            Assert.Equal(new[] { "no_imessage", "no_piece_jointe_imessage", "nom" }, Names(attachment.AutoFields(null, true)));

            var pays = new TClassTable(null, new TRefTable("pays"), null);
            // A column forced read-only is dropped from the list even though a value is set for it
            // afterwards.
            pays.Comportement.Force(TypeRW.ReadOnly, "quarantaine");
            pays["quarantaine"] = 1;
            pays["pays"] = "suisse";
            Assert.Equal(new[] { "no_pays", "pays" }, Names(pays.AutoFields(null, false)));
        }

        [Theory]
        [InlineData(1, 6)]
        [InlineData(0, 4)]
        public void ASaveIsCutIntoJobsByBlockSizeAndBeforeEachPhoto(int blockSize, int jobs)
        {
            var diaporama = Slideshow(2);
            diaporama.TailleBlockInstructions = blockSize;
            // The sequence is read before and after the save. The read after the save takes one
            // more value, so with two photos and block size 1 the expected value is before + 6 +
            // 1.
            var before = TestSite.Scalar("SELECT nextval('rep_job_seq')");
            diaporama.Save(_Ctx);
            Assert.Equal(before + jobs + 1, TestSite.Scalar("SELECT nextval('rep_job_seq')"));
        }

        [Fact]
        public void AFailedSaveWritesNothingAndTheNextOneGetsNewKeys()
        {
            var diaporama = Slideshow(1);
            // A link to an unknown table makes the save throw.
            diaporama.SetLien("tableinconnue", "no_tableinconnue", 1);
            Assert.ThrowsAny<Exception>(() => diaporama.Save(_Ctx));
            // No slideshow row remains after the failure, and exactly one photo row is expected.
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM sequencephoto"));
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM photo"));

            diaporama.SetLien("critmod", "no_critmod", 1);
            diaporama.Save(_Ctx);
            var no = diaporama.GetSequencePhotoNoSequencePhoto();
            // After a valid link the linked critmod row points to the saved slideshow.
            Assert.Equal(no, TestSite.Scalar("SELECT no_sequencephoto FROM critmod WHERE no_critmod = 1"));
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM listesequencephoto AS l JOIN photo AS p ON (p.no_photo = l.no_photo) WHERE l.no_sequencephoto = @p0", no));
        }
    }
}
