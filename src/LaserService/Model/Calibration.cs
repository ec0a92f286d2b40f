namespace LaserService.Model
{
    /// <summary>
    /// Индексы файлов изображений в LaserEngine.ClbImageFile
    /// </summary>
    public enum Calibration
    {
        Frame1 = 0,
        Frame2 = 1,
        DetectionZone = 2,
        Screenshot = 4
    }
}
