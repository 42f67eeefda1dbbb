using System.ComponentModel.DataAnnotations;
using Elladex.ErrorHandling.Exceptions;
using Elladex.ErrorHandling.Extensions;
using Microsoft.AspNetCore.Mvc;

// Пример подключения обработчиков ошибок в приложение
var builder = WebApplication.CreateBuilder(args);
builder.Services.AddErrorHandlers(o => o.PrintErrorDetails = builder.Environment.IsDevelopment());
builder.Services.AddControllers().AddElladexModelValidation();

var app = builder.Build();
app.UseExceptionHandler();
app.MapControllers();
// Необработанное исключение, на него отвечает GlobalExceptionHandler
app.MapGet("/fail", () => { throw new InvalidOperationException("Что-то пошло не так"); });
app.Run();

/// <summary>
/// Заметка
/// </summary>
public class NoteModel
{
    /// <summary>
    /// Текст заметки
    /// </summary>
    [Required]
    public string? NoteText { get; set; }

    /// <summary>
    /// Приоритет от 1 до 5
    /// </summary>
    [Range(1, 5)]
    public int Priority { get; set; }
}

/// <summary>
/// Заметки
/// </summary>
[ApiController]
[Route("notes")]
public class NotesController : ControllerBase
{
    private static readonly Dictionary<int, NoteModel> Notes = new() { [1] = new NoteModel { NoteText = "Первая", Priority = 1 } };

    /// <summary>
    /// Заметка по ключу; для неизвестного ключа EntityNotFoundException
    /// </summary>
    [HttpGet("{id:int}")]
    public NoteModel Get(int id)
        => Notes.TryGetValue(id, out var note) ? note : throw new EntityNotFoundException(typeof(NoteModel), id.ToString());

    /// <summary>
    /// Проверка модели заметки
    /// </summary>
    [HttpPost]
    public NoteModel Create(NoteModel note) => note;
}
