// The game's and BepInEx's part of the example host: the player rig with its hands, a pistol and a PIPScope, the
// user's install step for the shader bundle, and the plugin loaded as BepInEx loads it. The tests use it too.
using System;
using System.IO;
using FistVR;
using Sodalite.Api;
using UnityEditor;
using UnityEngine;

namespace Soltemex.IronSightBlur.Example
{
    public sealed class Rig : IDisposable
    {
        public readonly GameObject Root = new GameObject("Rig");
        public readonly Transform Head;
        public readonly Camera Eye;
        public readonly FVRViveHand LeftHand, RightHand;
        public readonly FVRFireArm Pistol;
        public readonly PIPScope Scope;
        public GameObject Plugin;

        /// <summary>Builds the rig and makes it the game's current player.</summary>
        public Rig()
        {
            FVRPlayerBody body = Child("Body", Root.transform).AddComponent<FVRPlayerBody>();
            FVRMovementManager movement = Child("MovementManager", Root.transform).AddComponent<FVRMovementManager>();
            Head = body.Head = movement.Head = Child("Head", body.transform).transform;
            Head.position = new Vector3(0f, 1.6f, 0f);
            Eye = body.EyeCam = Child("EyeCam", Head).AddComponent<Camera>();
            Eye.nearClipPlane = 0.01f;
            LeftHand = Hand("LeftHand", movement);
            RightHand = Hand("RightHand", movement);
            body.LeftHand = movement.LeftHand = LeftHand.transform;
            body.RightHand = movement.RightHand = RightHand.transform;
            movement.Hands = new[] { LeftHand, RightHand };
            Pistol = Child("Pistol", Root.transform).AddComponent<FVRFireArm>();
            Pistol.MuzzlePos = Child("Muzzle", Pistol.transform).transform;
            Pistol.MuzzlePos.position = new Vector3(0.2f, 1.3f, 0.4f);
            Pistol.MuzzlePos.rotation = Quaternion.Euler(0f, 30f, 0f);
            Scope = Child("PIPScope", Root.transform).AddComponent<PIPScope>();
            Scope.lensRenderer = Child("Lens", Scope.transform).AddComponent<Renderer>();
            SetScope(false);
            GM.CurrentPlayerBody = body;
            GM.CurrentMovementManager = movement;
        }

        public IronSightBlurrEffect Effect { get { return Eye.GetComponent<IronSightBlurrEffect>(); } }

        public static GameObject Child(string name, Transform parent)
        {
            GameObject child = new GameObject(name);
            child.transform.parent = parent;
            return child;
        }

        FVRViveHand Hand(string name, FVRMovementManager movement)
        {
            FVRViveHand hand = Child(name, Root.transform).AddComponent<FVRViveHand>();
            hand.Head = Head;
            hand.MovementManager = movement;
            return hand;
        }

        /// <summary>The player's part of the install: runs the editor menu item and puts its bundle beside the DLL.</summary>
        public static void InstallBundle()
        {
            EditorApplication.ExecuteMenuItem("Tools/IronSightBlurr/Build Shader Bundle");
            string pluginFolder = Path.GetDirectoryName(typeof(IronSightBlurr).Assembly.Location);
            File.Copy(Path.Combine("AssetBundles", "ironsightblurr-shaders"), Path.Combine(pluginFolder, "ironsightblurr-shaders"), true);
        }

        /// <summary>As BepInEx does: the plugin is added to a GameObject of its own.</summary>
        public void Load()
        {
            Plugin = new GameObject("BepInEx_Manager");
            Plugin.AddComponent<IronSightBlurr>();
        }

        public static void Frames(int count)
        {
            for (int frame = 0; frame < count; frame++) Time.RunFrame();
        }

        public void Grab(bool hold)
        {
            RightHand.CurrentInteractable = hold ? Pistol : null;
            Pistol.m_hand = hold ? RightHand : null;
        }

        /// <summary>Puts the head at this offset in the muzzle's axes, turned by yaw degrees from the muzzle's heading.</summary>
        public void Aim(float x = 0f, float y = 0.04f, float z = -0.6f, float yaw = 0f)
        {
            Transform muzzle = Pistol.MuzzlePos;
            Head.position = muzzle.position + muzzle.rotation * new Vector3(x, y, z);
            Head.rotation = muzzle.rotation * Quaternion.Euler(0f, yaw, 0f);
        }

        public void Lower()
        {
            Pistol.MuzzlePos.rotation = Head.rotation * Quaternion.Euler(90f, 0f, 0f);
        }

        public void SetScope(bool atHead)
        {
            Scope.lensRenderer.transform.position = atHead ? Head.position : new Vector3(3f, 1.5f, 3f);
        }

        public void Click(string text)
        {
            WristMenuAPI.Buttons.Find(button => button.Text == text).Click();
        }

        public void Dispose()
        {
            UnityEngine.Object.Destroy(Root);
            UnityEngine.Object.Destroy(Plugin);
            Time.RunFrame();
        }
    }
}
