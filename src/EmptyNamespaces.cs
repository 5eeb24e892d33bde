// Empty declarations of the namespaces that the game's files import and use nothing from: the game names them in using directives only. Unity packages and plugins that aren't here,
// and roots left over from other projects. Declaring them lets those using directives resolve; nothing else stands behind them. They are compiled with the game,
// not with the stand-ins in stubs/, since a namespace that holds no type does not reach another assembly.
namespace BrewedInk.PrefabReference { }
namespace Coffee.UIEffects { }
namespace DG.Tweening.Core.Easing { }
namespace EzySlice { }
namespace NaughtyAttributes { }
namespace OdinSerializer { }
namespace Pixelplacement { }
namespace Rewired.UI.ControlMapper { }
namespace Steamworks { }
namespace UnityEditor { }
namespace UnityEngine.Rendering.PostProcessing { }

namespace CharmGirl { }
namespace Collections.Localization { }
namespace Core.Debug { }
namespace DatabaseGeneration { }
namespace EvrorioLib { }
namespace Gameplay.SmartPowers { }
namespace Generals { }
namespace MapRewards { }
namespace Psyche.WareMan.GameData { }
namespace Screens.SubScreens.Tooltips { }
namespace UI { }
namespace UIBaseKit { }
namespace UISystem { }
