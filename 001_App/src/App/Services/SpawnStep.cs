/*
 * Enumerates six spawn steps, declared from Preparing through Running to Completed or Failed.
 */
namespace App.Services;

public enum SpawnStep
{
    Preparing,
    PreparingReplay,
    Launching,
    Running,
    Completed,
    Failed
}
