/*
 * A command with its argument list; the list starts empty, so an omitted list never deserializes
 * to null.
 */
using System.Collections.Generic;

namespace Shared.Client.Logic.Components.Controller.Contracts;

public class OnDemandClaimContract
{
    public string       Command { get; set; }
    public List<string> Args    { get; set; } = [];
}
