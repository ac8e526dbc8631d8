using System;

namespace Telsavex.Core.UiActions
{
    /// <summary>
    ///     UI 이벤트(Action) 신호 전문 객체
    /// </summary>
    /// <typeparam name="TEvent">UI Action을 정의하는 Enum 타입</typeparam>
    public sealed class UiSignal<TEvent, TPayload> where TEvent : struct, Enum
    {
        public TEvent Event { get; }
        public TPayload Payload { get; }
        // 공용 Payload (원하면 string / object / int 등 자유)

        public UiSignal(TEvent @event, TPayload payload = default)
        {
            Event = @event;
            Payload = payload;
        }
    }
}
