// Does BepInEx's part in loading the plug-in on the stand-in world: points the config folder
// (first argument, else BepInEx/config under the working directory), adds Plugin to a GameObject,
// places one ward owned by the local player and prints that ward's hover text.
using System.IO;
using BepInEx;
using UnityEngine;
using VikingWards;

if (args.Length > 0) Paths.ConfigPath = Path.GetFullPath(args[0]);
new GameObject("BepInEx_Manager").AddComponent<Plugin>();

var player = new GameObject("Player").AddComponent<Player>();
player.SetPlayerID(1L);
Player.m_localPlayer = player;

var ward = new GameObject("guard_stone");
ward.SetActive(false);
ward.AddComponent<ZNetView>();
ward.AddComponent<Piece>().SetCreator(player.GetPlayerID());
var area = ward.AddComponent<PrivateArea>();
ward.SetActive(true);

System.Console.WriteLine(area.GetHoverText());
