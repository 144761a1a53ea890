/*
 * Defines five activity categories; DeepWork, first, is the default value.
 */
namespace TimeTrackAI.Models;

public enum ActivityCategory
{
    DeepWork,
    Communication,
    Planning,
    Distraction,
    Neutral
}
