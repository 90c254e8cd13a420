// Small working replacement for LDBTool (xiaoye97.LDBTool): plug-ins queue protos while the data stage
// runs, and the stage appends them to the game's proto tables.
using System;
using System.Collections.Generic;

namespace xiaoye97
{
    public static class LDBTool
    {
        public static Action PreAddDataAction;
        public static Action PostAddDataAction;
        static readonly List<Proto> queued = new List<Proto>();

        public static void PreAddProto(Proto proto) => queued.Add(proto);

        /// <summary>For the game's load: the handlers before, each queued proto into its table, the handlers after.</summary>
        public static void RunDataStage()
        {
            PreAddDataAction?.Invoke();
            foreach (Proto p in queued)
            {
                switch (p)
                {
                    case ItemProto i: LDB.items.Append(i); break;
                    case RecipeProto r: LDB.recipes.Append(r); break;
                    case TechProto t: LDB.techs.Append(t); break;
                    case ModelProto m: LDB.models.Append(m); break;
                }
            }
            queued.Clear();
            PostAddDataAction?.Invoke();
        }
    }
}
