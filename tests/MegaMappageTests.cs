using System.IO;
using System.Linq;
using norroZo.Utilitaire;
using RepGestionBase;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Id mappings: pairs kept by map and category, looked up both ways in each mode, deleted.
    /// </summary>
    public class MegaMappageTests
    {
        private readonly ContexteMetier _Ctx = TestSite.Context(new StringWriter());

        public MegaMappageTests()
        {
            TestSite.ResetDatabase(null);
        }

        private MegaMappageCategory Products(MegaMappageMode mode)
        {
            var category = new MegaMappage(_Ctx, "boutique", mode).GetCategory(_Ctx, "produits");
            category.Set(_Ctx, 1, "A");
            category.Set(_Ctx, 2, "B");
            category.Set(_Ctx, 3, "C", "volatile");
            return category;
        }

        private string[] Lookups(MegaMappageCategory category)
        {
            return new long[] { 1, 2, 3, 4 }.Select(n => category.Interne2Externe(_Ctx, n) ?? "-")
                .Concat(new[] { "A", "B", "C", "D" }.Select(e => category.Externe2Interne(_Ctx, e).ToString())).ToArray();
        }

        [Theory]
        [InlineData(MegaMappageMode.Buffered)]
        [InlineData(MegaMappageMode.Cached)]
        [InlineData(MegaMappageMode.Direct)]
        public void PairsAreFoundBothWaysAndByAnotherProcess(MegaMappageMode mode)
        {
            var category = Products(mode);
            var expected = new[] { "A", "B", "C", "-", "1", "2", "3", "0" };
            Assert.Equal(expected, Lookups(category));
            Assert.Equal(3, TestSite.Scalar("SELECT COUNT(*) FROM mega_mappage_item AS i JOIN mega_mappage_category AS c USING (no_mega_mappage_category) JOIN mega_mappage_map AS m USING (no_mega_mappage_map) WHERE m.nom = 'boutique' AND c.nom = 'produits'"));
            Assert.Equal("volatile", category.GetCustomVolatilePropertyForNoExterne(_Ctx, "C"));
            Assert.Equal(expected, Lookups(new MegaMappage(TestSite.Context(new StringWriter()), "boutique", MegaMappageMode.Direct).GetCategory(TestSite.Context(new StringWriter()), "produits")));
            Assert.Equal(1, TestSite.Scalar("SELECT COUNT(*) FROM mega_mappage_map"));
        }

        [Theory]
        [InlineData(MegaMappageMode.Buffered, 0, "B", false, "A,-,C")]
        [InlineData(MegaMappageMode.Cached, 2, null, false, "A,-,C")]
        [InlineData(MegaMappageMode.Buffered, 3, "C", false, "A,B,-")]
        [InlineData(MegaMappageMode.Cached, 3, "C", true, "A,B,-")]
        [InlineData(MegaMappageMode.Direct, 1, "B", true, "-,-,C")]
        public void PairsAreDeletedFromTheDatabaseAndTheCaches(MegaMappageMode mode, long interne, string externe, bool modeOR, string left)
        {
            var category = Products(mode);
            Lookups(category);
            category.Delete(_Ctx, interne, externe, modeOR);
            Assert.Equal(left, string.Join(",", Lookups(category).Take(3)));
            Assert.Equal(left.Count(c => c != ',' && c != '-'), TestSite.Scalar("SELECT COUNT(*) FROM mega_mappage_item"));
            if (interne != 0)
                Assert.Equal(left.Contains("C") ? "volatile" : null, category.GetCustomVolatilePropertyForNoInterne(_Ctx, 3));
        }

        [Fact]
        public void ModesAndCachesChangeWithoutChangingTheAnswers()
        {
            var category = Products(MegaMappageMode.Buffered);
            category.PreLoad(_Ctx);
            Assert.Equal(3, category.MapCacheCount);
            TestSite.Sql("INSERT INTO mega_mappage_item (no_mega_mappage_category, no_interne, no_externe) SELECT no_mega_mappage_category, 4, 'D' FROM mega_mappage_category");
            Assert.Equal("-", Lookups(category)[3]);

            category.ChangeMode(_Ctx, MegaMappageMode.Cached);
            Assert.Equal("D", Lookups(category)[3]);
            Assert.Equal(4, category.MapCacheCount);
            category.Set(_Ctx, 4, "E");
            Assert.Equal(new[] { "E", "0" }, new[] { Lookups(category)[3], Lookups(category)[7] });
            category.Set(_Ctx, 4, "D");

            category.ChangeMode(_Ctx, MegaMappageMode.Direct);
            Assert.Equal(0, category.MapCacheCount);
            Assert.Equal("D", Lookups(category)[3]);

            var mappage = new MegaMappage(_Ctx, "boutique");
            category = mappage.GetCategory(_Ctx, "produits", MegaMappageMode.Buffered);
            Assert.Equal("4", Lookups(category)[7]);
            Assert.Equal(4, category.MapCacheCount);
            Assert.True(category.MapCacheApproxSize > 0);
            mappage.ResetCache();
            Assert.Equal(0, category.MapCacheCount);
            Assert.Throws<System.NotSupportedException>(() => category.ChangeMode(_Ctx, (MegaMappageMode)9));
        }
    }
}
