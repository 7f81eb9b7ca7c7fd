/*
 * Describes the stress scenes the workbench can run and how each one builds the command line for
 * its tool. Each entry in All carries display text, default enablement and minutes, and a delegate
 * that turns width, height, load level and a fourth integer into the argument string. Private
 * helpers supply the video and quality switches shared by entries built on the same engine, and
 * Get looks an entry up by Id.
 */
using System;
using System.Collections.Generic;
using System.Globalization;

namespace TorviTec.GpuLab
{
    /// <summary>Load chosen on the workbench: low or maximum quality.</summary>
    public enum LoadLevel { Leve, Pesado }

    /// <summary>
    /// Plain data holder filled by object initializers in All; fields left out keep their defaults,
    /// so NeedsLicense and HasCpu are false and Placement is an all-zero struct unless set.
    /// </summary>
    public class BenchmarkSpec
    {
        /// <summary>
        /// Get compares with ==, which is ordinal and case-sensitive, so lookups must use the exact
        /// spelling; each Id here also appears as a component Id in the catalog.
        /// </summary>
        public string Id;
        public string Name;
        public string Description;
        public bool DefaultEnabled;
        /// <summary>
        /// Four entries default to 10 minutes and one to 5.
        /// </summary>
        public int DefaultMinutes;
        // Nem toda cena do suite está liberada na licença gratuita.
        public bool NeedsLicense;
        // Construída a partir da resolução e da carga escolhidas na tela.
        public Func<int, int, LoadLevel, int, string> Arguments;
        /// <summary>When the runner first places the tool's window; unset, as soon as it may.</summary>
        public WindowPlacement Placement;
        /// <summary>The tool also loads the CPU, so the stage records the CPU fans.</summary>
        public bool HasCpu;
    }

    /// <summary>
    /// An unset Placement has FocusAfterSeconds 0, and none of the five entries sets it.
    /// </summary>
    public struct WindowPlacement
    {
        public double FocusAfterSeconds;
    }

    public static class Benchmarks
    {
        /// <summary>
        /// Formats with the invariant culture so the generated command lines don't change with the
        /// machine's regional settings.
        /// </summary>
        private static string I(int v)
        {
            return v.ToString(CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Passes width and height explicitly with fullscreen and vsync off, so the scene runs
        /// windowed at the chosen size and isn't capped by the display refresh.
        /// </summary>
        private static string UnigineVideo(int w, int h)
        {
            return " -video_mode -1 -video_width " + I(w) + " -video_height " + I(h)
                   + " -video_fullscreen 0 -video_vsync 0";
        }

        /// <summary>
        /// Any level other than Pesado gets the light set: no multisampling, low quality,
        /// tessellation off.
        /// </summary>
        private static string UnigineQuality(LoadLevel l)
        {
            return l == LoadLevel.Pesado
                ? " -video_multisample 3 -extern_define RELEASE,LANGUAGE_EN,QUALITY_ULTRA,TESSELLATION_EXTREME"
                : " -video_multisample 0 -extern_define RELEASE,LANGUAGE_EN,QUALITY_LOW,TESSELLATION_DISABLED";
        }

        /// <summary>
        /// Five entries; the list keeps the order written here.
        /// </summary>
        public static readonly List<BenchmarkSpec> All = new List<BenchmarkSpec>(new[]
        {
            new BenchmarkSpec
            {
                // The fourth delegate argument plus 60 becomes the tool's time limit, e.g. 600
                // gives --max-time 660; the heavy level raises MSAA from 1 to 4.
                Id = "furmark",
                Name = "FurMark 2",
                Description = "Estresse máximo (Vulkan). Aquece rápido: bom para achar defeito.",
                DefaultEnabled = true,
                DefaultMinutes = 10,
                Arguments = (w, h, l, s) => "--demo furmark-vk --width " + I(w) + " --height " + I(h)
                                            + " --msaa " + (l == LoadLevel.Pesado ? "4" : "1")
                                            + " --vsync 0 --max-time " + I(s + 60)
                                            + " --no-score-box"
            },
            new BenchmarkSpec
            {
                Id = "heaven",
                Name = "Heaven 4.0",
                Description = "DirectX 11 clássico, bom para placas antigas.",
                DefaultEnabled = true,
                DefaultMinutes = 10,
                Arguments = (w, h, l, s) => "-project_name Heaven -data_path ../"
                             + " -engine_config ../data/heaven_4.0.cfg -system_script heaven/unigine.cpp"
                             + " -sound_app openal -video_app direct3d11 -extern_plugin GPUMonitor"
                             + UnigineVideo(w, h) + UnigineQuality(l)
            },
            new BenchmarkSpec
            {
                Id = "valley",
                Name = "Valley 1.0",
                Description = "Carga longa e estável, pega instabilidade de memória.",
                DefaultEnabled = false,
                DefaultMinutes = 10,
                Arguments = (w, h, l, s) => "-project_name Valley -data_path ../"
                             + " -engine_config ../data/valley_1.0.cfg -system_script valley/unigine.cpp"
                             + " -sound_app openal -video_app direct3d11 -extern_plugin GPUMonitor"
                             + UnigineVideo(w, h) + UnigineQuality(l)
            },
            new BenchmarkSpec
            {
                Id = "gravitymark",
                Name = "GravityMark 1.89",
                Description = "Muitos objetos em DirectX 11; carga diferente das outras.",
                DefaultEnabled = false,
                DefaultMinutes = 5,
                Arguments = (w, h, l, s) => "-direct3d11 -width " + I(w) + " -height " + I(h)
                             + " -fullscreen 0 -vsync 0 -asteroids " + (l == LoadLevel.Pesado ? "1m" : "200k")
                             + " -benchmark 1 -count 9999 -close 0 -fps 1 -info 1 -sensors 0"
            },
            new BenchmarkSpec
            {
                Id = "superposition",
                Name = "Superposition 1.1",
                Description = "Stress moderno. Só funciona com licença Advanced/Pro ativada.",
                DefaultEnabled = false,
                DefaultMinutes = 10,
                NeedsLicense = true,
                Arguments = (w, h, l, s) => "-preset 0 -video_app direct3d11"
                             + " -sound 0 -tooltips 1 -mode 2 -stress_duration " + I(s + 60)
                             + (l == LoadLevel.Pesado
                                ? " -shaders_quality 3 -textures_quality 2 -dof 1 -motion_blur 1"
                                : " -shaders_quality 0 -textures_quality 0 -dof 0 -motion_blur 0")
                             + UnigineVideo(w, h)
                             + " -console_command \"world_load superposition/superposition && render_manager_create_textures 1\""
                             + " -project_name Superposition -extern_plugin GPUMonitor"
            }
        });

        /// <summary>
        /// List.Find returns null when no entry has the given Id, so callers must handle a missing
        /// scene.
        /// </summary>
        public static BenchmarkSpec Get(string id)
        {
            return All.Find(delegate(BenchmarkSpec b) { return b.Id == id; });
        }
    }
}
