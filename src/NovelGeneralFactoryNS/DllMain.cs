/*
 * Factory entry point returning a new NovelGFCreator on each call.
 */
using NovelGeneralActivity;
using NovelGeneralCreatorNS;

namespace NovelGeneralFactoryNS
{
    public class DllMain
    {
        public INovelGeneralCreator CreateGFCreator()
        {
            return new TalneVia.NovelGFCreator();
        }
    }
}
