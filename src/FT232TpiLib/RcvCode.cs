namespace FT232TpiLib
{
    /// <summary>
    /// UART受信戻り値
    /// </summary>
    enum RcvCode : int
    {
        /// <summary>
        /// 正常終了
        /// </summary>
        Ok = 0,

        /// <summary>
        /// 応答なし
        /// </summary>
        NoResponse,

        /// <summary>
        /// ブレーク
        /// </summary>
        Break,

        /// <summary>
        /// ストップビットエラー
        /// </summary>
        StopBitError,

        /// <summary>
        /// パリティエラー
        /// </summary>
        ParityError,

        /// <summary>
        /// エラー
        /// </summary>
        Error
    }
}
