using System;

namespace App.Pipeline
{
    /// <summary>
    /// A pipeline stage as PipelineBuilder drives it: Save runs the stage's loop, Load pushes an
    /// item into it, Refresh marks its input complete, Validate asks it to stop and Close drains
    /// what is left. Stages with the same tag are completed together.
    /// </summary>
    internal interface IDocument
    {
        string GetTitle();
        void SetTitle(string title);
        void Save();
        object GetTag();
        void Close();
        void Refresh();
        void Load(object item);
        void Validate();
    }

    /// <summary>
    /// A stage that hands each batch it takes to its handlers.
    /// </summary>
    internal interface IDocumentNotifier<T> : IDocument
        where T : class
    {
        void AddItemChangedHandler(EventHandler<ItemBatch<T>> handler);
        void RemoveItemChangedHandler(EventHandler<ItemBatch<T>> handler);
    }

    /// <summary>
    /// A stage whose handlers turn each batch of inputs into results for the next stage.
    /// </summary>
    internal interface IPairNotifier<TInput, TOutput> : IDocument
        where TInput : class
        where TOutput : class
    {
        void AddPairChangedHandler(EventHandler<PipelineBatch<TInput, TOutput>> handler);
        void RemovePairChangedHandler(EventHandler<PipelineBatch<TInput, TOutput>> handler);
    }
}
