/*
 * Kinds of action: a child item or a custom button.
 */
namespace PellaTia
{
    public enum LantadexActionType
    {
        Child,
       
        CustomButton
    }
}
