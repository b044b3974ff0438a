/*
 * Specializes ApiVersionIncompatibleException for the controller and adds the
 * NotAcceptableRestErrorContract body. Handlers for the base type still catch it and can test for
 * this type to read the details.
 */
using System;
using Shared.Client.Logic.Components.Controller.Contracts.Error;

namespace Shared.Client.Logic.Exceptions;

public class ControllerApiVersionIncompatibleException(string message, Exception innerException,
                                                       NotAcceptableRestErrorContract errorContract)
    : ApiVersionIncompatibleException(message, innerException)
{
    public NotAcceptableRestErrorContract ErrorContract { get; } = errorContract;
}
