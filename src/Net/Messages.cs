using Mirror;

namespace Backpack.Net
{
    /// <summary>O que a janela pede ao host; viaja como um byte.</summary>
    public enum BackpackAction : byte
    {
        None,
        Store,
        Take,
        Move,
        Sort,
        Discard,
        Request,
    }

    /// <summary>Cliente → host: a versão do mod ("1.1.0|p3") e os espaços comprados.</summary>
    public struct BackpackHelloMsg : NetworkMessage
    {
        public string Version;
        public int Slots;
    }

    /// <summary>Host → cliente: o protocolo que o host aceitou.</summary>
    public struct BackpackHelloAckMsg : NetworkMessage
    {
        public int Protocol;
    }

    /// <summary>Host → cliente: a mochila inteira (ids e quantidades por espaço).</summary>
    public struct BackpackStateMsg : NetworkMessage
    {
        public int Slots;
        public int Revision;
        public string[] ItemIds;
        public int[] Counts;
    }

    /// <summary>
    /// Cliente → host: um pedido. From/To são espaços, ItemId/ToItemId o que o cliente viu nas duas
    /// pontas, Count a pilha inteira e Amount quanto foi arrastado; Slots/ItemIds/Counts são do descarte.
    /// </summary>
    public struct BackpackActionMsg : NetworkMessage
    {
        public BackpackAction Action;
        public int From;
        public int To;
        public string ItemId;
        public int Count;
        public string ToItemId;
        public int Amount;
        public int[] Slots;
        public string[] ItemIds;
        public int[] Counts;
    }

    /// <summary>Host → cliente: um aviso em português (Text) e inglês (TextEn).</summary>
    public struct BackpackNoticeMsg : NetworkMessage
    {
        public string Text;
        public string TextEn;
    }
}
