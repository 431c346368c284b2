namespace my.utils
{
    class DiffData
    {
        internal int Length;    // データ数
        internal int[] data;    // ハッシュ値配列
        internal bool[] modified;   // 変更フラグ配列

        /// <summary>
        /// Stores initData by reference, so later changes to that array show through data.
        /// </summary>
        internal DiffData(int[] initData)
        {
            data = initData;
            Length = initData.Length;
            // データセンチネルのため追加の２行分を確保
            // modified[0] -> A[-1], modified[N+1] -> A[N] (N=A.Length)
            modified = new bool[Length + 2];
        }
    }
}
