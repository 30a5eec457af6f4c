/*
 * Holds the UI Automation control type id for custom controls, 50025.
 */
namespace ZalsaNor
{
    public class FinderConstants
    {
        public const int CustomControlType = 50025;
    }
}
