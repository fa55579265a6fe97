/*
 * Attaches a program id string to a class; AttributeUsage allows it only on classes.
 */
using System;

/// <summary>
/// 程式代號
/// </summary>
[AttributeUsage(AttributeTargets.Class)]
public class ProgramAttribute : Attribute
{
    public string ProgramId { get; private set; }

    public ProgramAttribute(string programId)
    {
        ProgramId = programId;
    }
}
