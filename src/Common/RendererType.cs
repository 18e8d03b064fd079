namespace MediaController.Common
{
    /// <summary>
    /// Device class of a renderer, from phone to television, with LOCAL for a renderer on this
    /// machine.
    /// </summary>
    public enum RendererType
    {
        UNKNOWN,        //Unable to determine type of renderer.
        MOBILEPHONE,    //Mobile phone
        SLATE,          //Bigger touch device
        NETBOOK,        //Smaller display class form fator
        LAPTOP,         //Normal laptop.
        DESKTOP,        //Beastly desktop
        TV,             //Large screen television
        PHOTOFRAME,     //Display only digital devices
        SPEAKER,        //Audio output
        LOCAL           //Local fake renderer
    }
}
