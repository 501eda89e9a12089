/*
 * Declares an interface whose only member, SessionCreated, takes no arguments and returns a
 * string.
 */
using UnityEngine;

public interface IW3iCallbackHandler
{
    string SessionCreated();
}
