/*
 * Lets the server send one-way string results back to the connected player.
 */
using System;
using System.ServiceModel;

namespace Aria.Player
{
    public interface IPlayerCallback
    {
        [OperationContract(IsOneWay = true)]
        void Result(String s);
    }
}
