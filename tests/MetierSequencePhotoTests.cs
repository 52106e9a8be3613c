/*
 * Tests photo slideshows saved to and reloaded from the database. NewSlideshow adds one photo from
 * a JPEG file, one from a bitmap and one from a hash with raw bytes, then saves. Reload reads the
 * slideshow back by its number, so the assertions see stored state rather than the in-memory
 * object. Photos wider than the configured maximum of 500 are shrunk on insertion.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using IOLicence;
using norroZo.Utilitaire;
using RepGestionBase;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Photo slideshows: photos added from files, images and bytes, read back, reordered,
    /// replaced and deleted; the link to their owner record.
    /// </summary>
    public class MetierSequencePhotoTests
    {
        private readonly ContexteMetier _Ctx = TestSite.Context(new StringWriter());
        /// <summary>
        /// Each test instance writes its image files to its own temporary folder, named with a
        /// fresh GUID.
        /// </summary>
        private readonly string _Folder = Path.Combine(Path.GetTempPath(), "diaporama-" + Guid.NewGuid().ToString("N"));

        public MetierSequencePhotoTests()
        {
            TestSite.ResetDatabase();
            Directory.CreateDirectory(_Folder);
            // The tests below expect a 1000-wide photo to come back 500 wide.
            _Ctx.UserParams.LocalComportement.DiaporamaInsertPhotoMaxSize = 500;
        }

        private static Bitmap Picture(int width, int height, Color color)
        {
            // A 24-bit format with a single clear color keeps the saved files simple for every
            // image format.
            var bitmap = new Bitmap(width, height, PixelFormat.Format24bppRgb);
            using (var graphics = Graphics.FromImage(bitmap))
                graphics.Clear(color);
            return bitmap;
        }

        private string File(int width, int height, Color color, ImageFormat format)
        {
            // The extension comes from the format name in lowercase, for example ".jpeg" for Jpeg.
            var path = Path.Combine(_Folder, Guid.NewGuid().ToString("N") + "." + format.ToString().ToLower());
            using (var bitmap = Picture(width, height, color))
                bitmap.Save(path, format);
            return path;
        }

        private MetierSequencePhoto Reload(MetierSequencePhoto diaporama)
        {
            return MetierSequencePhoto.LoadFromSequencePhoto(_Ctx, diaporama.GetSequencePhotoNoSequencePhoto().ToString());
        }

        private MetierSequencePhoto NewSlideshow()
        {
            var diaporama = new MetierSequencePhoto(_Ctx.UserParams);
            diaporama.AddPhoto(File(1000, 600, Color.Red, ImageFormat.Jpeg));
            diaporama.AddPhoto(Picture(200, 100, Color.Blue));
            // Photos given as hash plus bytes keep the hash as given and a size of 3, as the
            // assertions below check.
            diaporama.AddPhoto("0123456789abcdef0123456789abcdef", new byte[] { 1, 2, 3 });
            diaporama.Save(_Ctx);
            return diaporama;
        }

        [Fact]
        public void PhotosAreResizedEncodedAndReadBack()
        {
            var loaded = Reload(NewSlideshow());

            Assert.Equal("Diaporama", loaded.GetSequencePhotoNom());
            Assert.Equal(3, loaded.CountPhoto());
            // A fully loaded slideshow reports 100.
            Assert.Equal(100, loaded.PercentageLoad);
            var photos = loaded.GetPhotos();
            // The 1000 x 600 photo is scaled by 500/1000, which gives 500 x 300, so its
            // proportions are kept.
            Assert.Equal(new[] { 500, 300 }, new[] { photos[0].Image.Width, photos[0].Image.Height });
            // A 200 x 100 photo is within the maximum and keeps its size.
            Assert.Equal(new[] { 200, 100 }, new[] { photos[1].Image.Width, photos[1].Image.Height });
            // Data holds base64, and MD5 and Size describe the decoded bytes.
            var bytes = Convert.FromBase64String(photos[0].Data);
            Assert.Equal(Md5Hash.HexaHash(bytes), photos[0].MD5);
            Assert.Equal(bytes.Length, photos[0].Size);
            Assert.Equal(3, photos[2].Size);
            Assert.Equal("0123456789abcdef0123456789abcdef", photos[2].MD5);
            // MagicRef finds the same photo as its number.
            Assert.Equal(photos[1].No_Photo, loaded.GetPhoto(photos[1].MagicRef).No_Photo);
            Assert.Equal(photos.Select(p => p.No_Photo.ToString()), loaded.GetNoPhotos());
            // The index column follows insertion order, 0, 1, 2.
            Assert.Equal(new long[] { 0, 1, 2 }, new[] { 0L, 1L, 2L }.Select(i => TestSite.Scalar("SELECT index FROM listesequencephoto WHERE no_photo = @p0", photos[(int)i].No_Photo)));
        }

        [Fact]
        public void PhotosAreReorderedReplacedAndDeleted()
        {
            var diaporama = Reload(NewSlideshow());
            var photos = diaporama.GetPhotos();
            var numbers = photos.Select(p => p.No_Photo).ToList();

            // The third photo moves to the front.
            diaporama.SetSequencePhotoPhotoPosition(photos[2].MagicRef, 0, true);
            // Replacing the second photo through its MagicRef stores it under a new number, as
            // asserted below.
            diaporama.SetSequencePhotoPhoto(photos[1].MagicRef, Picture(50, 40, Color.Green));
            // The first photo is deleted by its number rather than its MagicRef.
            diaporama.DeletePhoto(photos[0].No_Photo);
            diaporama.Save(_Ctx);

            var after = Reload(diaporama).GetPhotos();
            Assert.Equal(2, after.Count);
            Assert.Equal(numbers[2], after[0].No_Photo);
            Assert.NotEqual(numbers[1], after[1].No_Photo);
            // A 50-wide picture is below the maximum, so it keeps its width.
            Assert.Equal(50, after[1].Image.Width);
            var no = diaporama.GetSequencePhotoNoSequencePhoto();
            Assert.Equal(2, TestSite.Scalar("SELECT COUNT(*) FROM listesequencephoto WHERE no_sequencephoto = @p0", no));
        }

        [Fact]
        public void TheOwnerRecordIsLinkedAndUnlinkedAndAnEmptiedSlideshowIsDeleted()
        {
            var diaporama = new MetierSequencePhoto(_Ctx.UserParams);
            diaporama.AddPhoto(Picture(20, 20, Color.Black));
            // The link value is given here as an int and later as the string "2"; both identify
            // the same critmod row.
            diaporama.SetLien("critmod", "no_critmod", 2);
            diaporama.Save(_Ctx);
            var no = diaporama.GetSequencePhotoNoSequencePhoto();
            Assert.Equal(no, TestSite.Scalar("SELECT no_sequencephoto FROM critmod WHERE no_critmod = 2"));

            var loaded = Reload(diaporama);
            loaded.SetLien("critmod", "no_critmod", "2");
            // An emptied slideshow is deleted on save together with its list rows, and the owner's
            // link column is set back to null.
            loaded.DeleteAllPhoto();
            loaded.Save(_Ctx);
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM sequencephoto WHERE no_sequencephoto = @p0", no));
            Assert.Equal(0, TestSite.Scalar("SELECT COUNT(*) FROM listesequencephoto WHERE no_sequencephoto = @p0", no));
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM critmod WHERE no_critmod = 2 AND no_sequencephoto IS NULL"));
        }

        [Fact]
        public void AnIncompatibleFileIsRefused()
        {
            var path = Path.Combine(_Folder, "texte.png");
            // The .png extension does not make a file an image; its content decides.
            System.IO.File.WriteAllText(path, "pas une image");
            var ex = Assert.Throws<RepCommon.UEG_Exception>(() => new MetierSequencePhoto(_Ctx.UserParams).AddPhoto(path));
            // The code is checked exactly as thrown.
            Assert.Equal(16777379, ex.Code);
        }
    }
}
