/*
 * Declares a two-way string channel: Send passes a message out and Receive returns one.
 */
namespace Licensing;

internal interface IStringChannel
{
    void Send(string message);

    string Receive();
}
