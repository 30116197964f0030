namespace FT232TpiLib
{
    /// <summary>
    /// BitBangモードで使用するビットポート名(ポート番号と一致)
    /// </summary>
    enum BitBangPin
    {
        /// <summary>
        /// ビットポート0
        /// </summary>
        D0 = 0,

        /// <summary>
        /// ビットポート1
        /// </summary>
        D1,

        /// <summary>
        /// ビットポート2
        /// </summary>
        D2,

        /// <summary>
        /// ビットポート3
        /// </summary>
        D3,

        /// <summary>
        /// ビットポート4
        /// </summary>
        D4,

        /// <summary>
        /// ビットポート5
        /// </summary>
        D5,

        /// <summary>
        /// ビットポート6
        /// </summary>
        D6,

        /// <summary>
        /// ビットポート7
        /// </summary>
        D7
    }
}
