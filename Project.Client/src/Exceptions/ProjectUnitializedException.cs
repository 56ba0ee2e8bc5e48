/*
 * Thrown when a bug report or update check is requested before ProjectClient.Init has run.
 */
using System;

namespace Project.Client.Exceptions
{
    public class ProjectUnitializedException : Exception
    {
    }
}
