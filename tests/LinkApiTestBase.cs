using System;
using System.IO;
using RepGestionBase;
using sydaZo.Parametrages;
using sydaZo.PrestaShop.LinkApi;

namespace Backend.Tests
{
    /// <summary>
    /// Each test starts on the sample data, with a context whose log it reads and a link module's
    /// stand-in of its own.
    /// </summary>
    public abstract class LinkApiTestBase : IDisposable
    {
        protected readonly StringWriter _Log = new StringWriter();
        protected readonly ContexteMetier _Ctx;
        internal readonly LinkModuleStandIn _Shop = new LinkModuleStandIn();

        protected LinkApiTestBase()
        {
            TestSite.ResetDatabase();
            _Ctx = TestSite.Context(_Log);
        }

        public void Dispose()
        {
            _Shop.Dispose();
        }

        protected LinkApi Api(PrestaShopWebSiteConfiguration configuration = null)
        {
            return new LinkApi(_Ctx, configuration ?? TestSite.Configuration(_Shop.Url));
        }
    }
}
