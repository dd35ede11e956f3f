namespace wellevia.Events
{
    class SetRenderingModeEvent
    {
        internal SetRenderingModeEvent(bool useGpu)
        {
            UseGpu = useGpu;
        }

        internal bool UseGpu { get; }
    }
}
