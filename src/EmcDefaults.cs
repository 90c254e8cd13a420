namespace TransmutationTable
{
    /// <summary>
    /// 内置基准价（锁定）：价格文件未给出的物品用这里的值。
    /// 只列原版中不经配方也能获得、且锚点未覆盖的物品。
    /// </summary>
    internal static class EmcDefaults
    {
        public static readonly (int, int)[] Prices =
        {
            (1116, 20),   // 硫酸
            (1120, 10),   // 氢
            (1121, 20),   // 重氢
        };
    }
}
