// The functions of the popup's parent page (part of the larger program) that the pages call,
// in their plainest working form.
function parent_util_alert(message, title) {
    alert(title + ': ' + message);
}

function closePopup(refresh) {
    if (refresh && window.opener) {
        window.opener.location.reload();
    }
    window.close();
}

function alertFailed() {
    document.body.insertAdjacentHTML('afterbegin', '<p class="Error">The presentation was not uploaded.</p>');
}

// Lets a user drag slides within and between #presSortable and #replacementSortable
function bindSortables() {
    var dragged = null;
    document.querySelectorAll('#presSortable, #replacementSortable').forEach(function (list) {
        list.addEventListener('dragstart', function (e) { dragged = e.target.closest('li'); });
        list.addEventListener('dragover', function (e) { e.preventDefault(); });
        list.addEventListener('drop', function (e) {
            e.preventDefault();
            var target = e.target.closest('li');
            if (dragged && target !== dragged) {
                list.insertBefore(dragged, target);
            }
        });
    });
}
