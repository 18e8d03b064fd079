namespace MediaController.Utils
{
    /// <summary>
    /// One entry of the renderer icon mapping: model name and number patterns and the icon's URI.
    /// </summary>
    public class RendererIcon
    {
        public string ModelName { get; set; }
        public string ModelNumber { get; set; }
        public string Icon { get; set; }
    }
}
