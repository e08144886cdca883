// Stand-in for Microsoft.Xna.Framework.GamerServices (XNA 3.1 Xbox LIVE sign-in, profiles, Guide and
// marketplace): local profiles only, their gamertags told apart by the process id. No guide is ever shown,
// the game counts as unpaid (trial) unless a test sets Guide.SimulateTrialMode = false, and no one is ever
// signed out.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;

namespace Microsoft.Xna.Framework.GamerServices
{
    public static class Guide
    {
        public static bool SimulateTrialMode { get; set; } = true;
        public static bool IsTrialMode => SimulateTrialMode;
        public static bool IsVisible => false;

        public static void ShowMarketplace(PlayerIndex player)
        {
        }

        public static void ShowGamerCard(PlayerIndex player, Gamer gamer)
        {
        }

        // Signs in a local profile on pad one and on every connected pad that has none yet.
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            for (PlayerIndex i = PlayerIndex.One; i <= PlayerIndex.Four; i++)
            {
                if ((i == PlayerIndex.One || GamePad.GetState(i).IsConnected) && !Gamer.signedIn.Exists(g => g.PlayerIndex == i))
                {
                    SignedInGamer gamer = new SignedInGamer(i);
                    Gamer.signedIn.Add(gamer);
                    SignedInGamer.RaiseSignedIn(gamer);
                }
            }
        }
    }

    public abstract class Gamer
    {
        internal static readonly List<SignedInGamer> signedIn = new List<SignedInGamer>();
        public static GamerCollection<SignedInGamer> SignedInGamers { get; } = new GamerCollection<SignedInGamer>(signedIn);

        public string Gamertag { get; internal set; }
        public bool IsDisposed { get; internal set; }
    }

    public sealed class SignedInGamer : Gamer
    {
        public static event EventHandler<SignedInEventArgs> SignedIn;
        public static event EventHandler<SignedOutEventArgs> SignedOut;

        internal SignedInGamer(PlayerIndex index)
        {
            PlayerIndex = index;
            // the process id tells apart the game processes of one machine
            Gamertag = "Player" + ((int)index + 1) + "-" + Environment.ProcessId;
        }

        public PlayerIndex PlayerIndex { get; }
        public bool IsGuest => false;
        public bool IsSignedInToLive => true;

        public GamerProfile GetProfile() => new GamerProfile();

        internal static void RaiseSignedIn(SignedInGamer gamer) => SignedIn?.Invoke(null, new SignedInEventArgs(gamer));
    }

    public class GamerCollection<T> : ReadOnlyCollection<T> where T : Gamer
    {
        internal GamerCollection(IList<T> list) : base(list)
        {
        }
    }

    public class GamerProfile
    {
        internal GamerProfile()
        {
        }

        public Texture2D GamerPicture => null;
    }

    public class SignedInEventArgs : EventArgs
    {
        public SignedInEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; }
    }

    public class SignedOutEventArgs : EventArgs
    {
        public SignedOutEventArgs(SignedInGamer gamer) { Gamer = gamer; }
        public SignedInGamer Gamer { get; }
    }

    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game)
        {
        }
    }

    public class GamerPrivilegeException : Exception
    {
    }
}
