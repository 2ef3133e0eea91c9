namespace GalbeZa
{
    // Require a complete key release before a held press may cancel; after
    // half a second, holding sprint cancels as well.
    internal sealed class SevenStormCancelInput
    {
        bool released;

        internal bool ShouldCancel(bool specialDown, bool sprintDown, float age)
        {
            // Once special is seen up, any later press cancels, but the starting hold never does.
            if (!specialDown) released = true;
            return released && specialDown || age >= .5f && sprintDown;
        }
    }
}
