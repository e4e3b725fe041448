using HarmonyLib;
using UnityEngine;

namespace Zenvidex
{
    // Жезл: ЛКМ на работнике открывает окно цепочки задач (откуда брать, какие предметы,
    // куда везти и до какого условия), Shift+ЛКМ сбрасывает цепочку, СКМ - следование.
    // ЛКМ на доме призывает жителя, Shift+ЛКМ разбирает дом, ПКМ возвращает ближайшего в дом.

    // Маркеры мира: жёлтое кольцо - выбранный работник, розовые - источники, голубые - приёмники,
    // зелёные - проверки; при открытом окне невыбранные задачи тусклее. Кольца рисуются каждый кадр.

    internal partial class WandController : MonoBehaviour
    {
        /// <summary>
        /// Shared by all wand code. The window, markers and edits always act on this worker, and
        /// null closes the chain windows.
        /// </summary>
        public static MoonassWorker Selected;

        /// <summary>
        /// Lower bound for every zone radius. MaxRadius never drops below it.
        /// </summary>
        private const float MinRadius = 2f;
        private const float DefaultRadius = 10f;
    }
}
