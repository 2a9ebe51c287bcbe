using NovelGeneralActivity;
using NovelGeneralCreatorNS;

namespace TalneVia
{
   
    /// <summary>
    /// Maps class names to activities. Only MelroVo is listed, and any other name returns null.
    /// </summary>
    class NovelGFCreator : INovelGeneralCreator
    {
        string[] SupportClassNames = new string[] { typeof(MelroVo).Name};

        public string[] GFClassList
        {
            get { return SupportClassNames; }
            // The setter ignores assignments, so the supported list cannot be changed.
            set { }
        }
        //通过类名创建实例对象
        public object CreateObject(string strClassName)
        {
            object obj = null;
            switch (strClassName)
            {
                case "MelroVo":
                    obj = new MelroVo();
                    break;
            }
            return obj;
        }
    }

}
