namespace VideoDetection
{
    /// <summary>
    /// Camera property setting; the value constructor and Default use a 0..1 range.
    /// </summary>
    public class CameraParam
    {
        public bool Auto { get; set; }
        public bool Trigger { get; set; }
        public decimal Value { get; set; }
        public decimal MinValue { get; set; }
        public decimal MaxValue { get; set; }
        public bool Activated { get; set; }

        public CameraParam()
        {
            Default();
        }

        public CameraParam(bool auto, decimal value, bool activated = false)
        {
            Auto = auto;
            Value = value;
            MinValue = 0.0m;
            MaxValue = 1.0m;
            Activated = activated;
        }
        
        
        /// <summary>
        /// Value stays 0 here, since this form carries Trigger instead.
        /// </summary>
        public CameraParam(bool auto, bool trigger, bool activated = false)
        {
            Auto = auto;
            Trigger = trigger;
            MinValue = 0.0m;
            MaxValue = 1.0m;
            Activated = activated;
        }

        public void Default()
        {
            Auto = true;
            Value = 1.0m;
            MinValue = 0.0m;
            MaxValue = 1.0m;
            Activated = false;
        }
    }
}
