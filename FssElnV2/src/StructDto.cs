namespace FssElnV2
{
    /// <summary>
    /// результат скачивания реестра
    /// </summary>
    public enum ResponseResultDownload
    {
        /// <summary>
        /// не загружен
        /// </summary>
        NotLoaded = 0,

        /// <summary>
        /// загружен
        /// </summary>
        LoadedSuccess = 1,

        /// <summary>
        /// загружен с ошибками
        /// </summary>
        LoadedWithErrors = 2
    }

    /// <summary>
    /// статус генерации номера
    /// </summary>
    public enum ResponseNumberGenStatus
    {
        /// <summary>
        /// ошибка
        /// </summary>
        Error = 0,

        /// <summary>
        /// выполнено
        /// </summary>
        Ok = 1,
    }
}
